using System;
using System.IO;
using ReinforcedBots;
using Xunit;

public class BrainTests
{
    // the file format that Brain.Load reads: inputs, mean, std, then each Linear layer
    public static byte[] File(int inputs, float[] mean, float[] std, params (int rows, float[] w, float[] b)[] layers)
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write(inputs);
        foreach (var v in mean) w.Write(v);
        foreach (var v in std) w.Write(v);
        w.Write(layers.Length);
        int cols = inputs;
        foreach (var l in layers)
        {
            w.Write(l.rows); w.Write(cols);
            foreach (var v in l.w) w.Write(v);
            foreach (var v in l.b) w.Write(v);
            cols = l.rows;
        }
        return s.ToArray();
    }

    // a brain that answers every observation with the same actions: clip(bias, 3) / 3
    public static byte[] Constant(int inputs, params float[] bias) =>
        File(inputs, new float[inputs], Filled(inputs, 1f), (bias.Length, new float[bias.Length * inputs], bias));

    public static float[] Filled(int n, float v) { var a = new float[n]; Array.Fill(a, v); return a; }

    static float Silu(float x) => x / (1f + (float)Math.Exp(-x));

    [Fact]
    public void Run_NormalisesClipsAndPassesSiluLayersThenALinearOne()
    {
        // The first layer's rows are [1, 0] and [0, -1], so h1 is 1 minus the second clipped
        // input.
        var bytes = File(2, new[] { 1f, 0f }, new[] { 2f, 1f },
            (2, new[] { 1f, 0f, 0f, -1f }, new[] { 0f, 1f }),
            (2, new[] { 1f, 1f, 10f, 0f }, new[] { 0f, 0f }));
        var brain = Brain.Load(new MemoryStream(bytes));
        var act = new float[2];

        brain.Run(new[] { 5f, 100f }, act);

        // (5 - 1) / 2 = 2; 100 is clipped to 5; the hidden layer is SiLU, the last linear
        float h0 = Silu(2f), h1 = Silu(1f - 5f);
        Assert.Equal((2, 2), (brain.Inputs, brain.Outputs));
        Assert.Equal((h0 + h1) / 3f, act[0], 5);
        Assert.Equal(1f, act[1], 5);   // 10 * h0 is clipped to 3, then scaled
    }

    [Fact]
    public void Load_RefusesAFileCutShort()
    {
        var bytes = Constant(4, 1f, 2f);
        // Dropping 3 bytes leaves the last bias float incomplete.
        Assert.Throws<EndOfStreamException>(() => Brain.Load(new MemoryStream(bytes, 0, bytes.Length - 3)));
    }
}

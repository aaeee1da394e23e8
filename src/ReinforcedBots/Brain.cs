using System;
using System.IO;

namespace ReinforcedBots
{
    /// <summary>
    /// A small fully connected network read from a binary file: the observation
    /// normaliser, then Linear layers with SiLU between them and a linear last layer.
    /// </summary>
    public sealed class Brain
    {
        public int Inputs { get; private set; }
        public int Outputs { get; private set; }

        // observation normaliser: mean and std per input, clipped to [-5, 5]
        private float[] _mean, _std;

        // layer i: Linear (rows x cols) then its nonlinearity
        private float[][] _w, _b;
        private int[] _rows, _cols;

        // two ping-pong scratch buffers, sized to the widest layer
        private float[] _a, _h;

        public static Brain Load(Stream s)
        {
            var br = new Brain();
            // Disposing the reader also closes the caller's stream once Load returns.
            using var r = new BinaryReader(s);

            br.Inputs = r.ReadInt32();
            br._mean = ReadFloats(r, br.Inputs);
            br._std = ReadFloats(r, br.Inputs);

            int layers = r.ReadInt32();
            br._w = new float[layers][];
            br._b = new float[layers][];
            br._rows = new int[layers];
            br._cols = new int[layers];

            // Both buffers hold the normalised input as well as every layer's output, so the width
            // starts at Inputs.
            int widest = br.Inputs;
            for (int k = 0; k < layers; k++)
            {
                br._rows[k] = r.ReadInt32();
                br._cols[k] = r.ReadInt32();
                br._w[k] = ReadFloats(r, br._rows[k] * br._cols[k]);
                br._b[k] = ReadFloats(r, br._rows[k]);
                if (br._rows[k] > widest) widest = br._rows[k];
            }

            // A file with zero layers throws here on index -1.
            br.Outputs = br._rows[layers - 1];
            br._a = new float[widest];
            br._h = new float[widest];
            return br;
        }

        private static float[] ReadFloats(BinaryReader r, int n)
        {
            // one ReadBytes, one BlockCopy
            byte[] bytes = r.ReadBytes(n * 4);
            if (bytes.Length != n * 4) throw new EndOfStreamException("brain file is cut short");
            var a = new float[n];
            // The floats keep the machine's byte order, while ReadInt32 always reads
            // little-endian.
            Buffer.BlockCopy(bytes, 0, a, 0, bytes.Length);
            return a;
        }

        /// <summary>
        /// Forward pass. The observation is normalised while it is copied in, and the
        /// swap exchanges the array references instead of copying back.
        /// </summary>
        public void Run(float[] obs, float[] act)
        {
            // Only these locals swap, so the fields stay put. Calls running at once on one Brain
            // share this scratch.
            float[] a = _a;
            float[] h = _h;

            for (int i = 0; i < Inputs; i++)
            {
                float v = (obs[i] - _mean[i]) / _std[i];
                // A zero std gives ±infinity, which clips to ±5. NaN fails both tests and passes
                // through.
                a[i] = v < -5f ? -5f : v > 5f ? 5f : v;
            }

            int layers = _w.Length;
            for (int k = 0; k < layers; k++)
            {
                float[] w = _w[k], b = _b[k];
                int rows = _rows[k], cols = _cols[k];
                bool finalLayer = k == layers - 1;

                int wi = 0;
                for (int row = 0; row < rows; row++)
                {
                    float acc = b[row];
                    for (int col = 0; col < cols; col++) acc += w[wi++] * a[col];
                    // the last layer is linear, the others SiLU
                    h[row] = finalLayer ? acc : acc / (1f + (float)Math.Exp(-acc));
                }

                (a, h) = (h, a);   // reference swap, no copy
            }

            // After the last swap, a holds the final layer's output.
            for (int i = 0; i < Outputs; i++)
            {
                float v = a[i];
                // the output is clipped to [-3, 3] and scaled to [-1, 1]
                float c = v < -3f ? -3f : v > 3f ? 3f : v;
                // For example, 4.5 clips to 3 and gives 1, and -1.5 gives -0.5.
                act[i] = c / 3f;
            }
        }
    }
}

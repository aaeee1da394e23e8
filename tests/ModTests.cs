/*
 * Drives the whole mod through Host to check how it loads brains from built-ins or UserData, reads
 * its preferences and turns each kind's actions into joint drives or rotor pushes. It also checks
 * that fallen robots are stood up, that one broken robot does not stop the others, and that a
 * robot returned from the pool is set where it now is.
 */
using System.Linq;
using ReinforcedBots;
using UnityEngine;
using Xunit;

public class ModTests : Host
{
    [Fact]
    public void LoadsTheSevenBuiltInBrains()
    {
        Start();
        // AdvancedAtlas and SmartAdvancedAtlas share advatlas_brain.bin, so the eight crates need
        // only seven brains.
        Assert.Equal(7, Log.ToString().Split('\n').Count(l => l.EndsWith("loaded (built in)")));
        Assert.DoesNotContain("[Error]", Log.ToString());
    }

    [Fact]
    public void ABrainInUserDataTakesThePlaceOfTheBuiltInOneUnlessItIsTheWrongShape()
    {
        // Constant(50, twelve outputs) has the drone's shape rather than Spot's 200 and 20, so it
        // is refused, while the Izhevsk file fits and is loaded.
        UserFile("ReinforcedBots/spot_brain.bin", BrainTests.Constant(50, BrainTests.Filled(12, 3f)));
        UserFile("ReinforcedBots/izh_brain.bin", BrainTests.Constant(200, BrainTests.Filled(20, 3f)));
        Start();
        var spot = Spawn("Spot", new Vector3(0, 0, 0));
        var izh = Spawn("Izhevsk", new Vector3(5, 0, 0));
        Run(0.1f);

        Assert.Contains("spot_brain.bin takes 50 numbers and gives 12; that robot needs 200 and 20. Not using it.", Log.ToString());
        Assert.DoesNotContain("Spot spawned", Log.ToString());
        Assert.Equal(0f, Part(spot, "UpperFL").GetComponent<ConfigurableJoint>().slerpDrive.maximumForce);
        Assert.Contains("izh_brain.bin loaded from", Log.ToString());
        // A bias of 3 gives clip(3, 3) / 3 = 1 for every action, which is full strength.
        Assert.Equal(3200f, Part(izh, "UpperFL").GetComponent<ConfigurableJoint>().slerpDrive.maximumForce);
    }

    [Fact]
    public void PreferencesSetTheAtlasSpeedAndWhetherPlansAreDrawn()
    {
        // The preferences file is written before Start so that initialisation reads it; the later
        // shot lands 4 m from the smart Atlas, which still answers at 1.5.
        UserFile("MelonPreferences.cfg", "[ReinforcedBots]\nAtlasSpeed = 0\nShowPlans = false\n"u8.ToArray());
        Start();
        var atlas = Spawn("Atlas", new Vector3(0, 0, 0));
        var smart = Spawn("SmartAdvancedAtlas", new Vector3(0, 0, 20));
        Run(0.1f);
        Shot(new Vector3(0, 1, 24));
        Run(0.1f);

        Assert.Equal(0f, Bot<AtlasBot>(atlas).Speed);
        Assert.Equal(1.5f, Bot<AtlasBot>(smart).Speed);
        Assert.Empty(Lines());
    }

    // each kind with a brain that puts every action at its top: full strength, the far end of each range
    [Theory]
    [InlineData("Atlas", "atlas_brain.bin", 227, 30, "ThighL", 1500f, -30f, -25f)]
    [InlineData("AdvancedAtlas", "advatlas_brain.bin", 227, 30, "ThighL", 1500f, -30f, -25f)]
    [InlineData("SmartAdvancedAtlas", "advatlas_brain.bin", 227, 30, "ThighL", 1500f, -30f, -25f)]
    [InlineData("G1", "g1_brain.bin", 232, 30, "ThighL", 1500f, -30f, -25f)]
    [InlineData("Spot", "spot_brain.bin", 200, 20, "UpperFL", 3200f, 60f, 30f)]
    [InlineData("Izhevsk", "izh_brain.bin", 200, 20, "LowerRR", 4200f, 60f, 0f)]
    [InlineData("BullCrab", "bull_brain.bin", 200, 20, "UpperRR", 3200f, 60f, 30f)]
    public void EachKindIsDrivenByItsOwnBrain(string kind, string file, int inputs, int outputs, string part, float force, float x, float z)
    {
        // Every output is 1, so each joint is expected at its full force and at the far end of
        // each angle range. The quaternions are compared component by component with a tolerance
        // because of float rounding.
        UserFile("ReinforcedBots/" + file, BrainTests.Constant(inputs, BrainTests.Filled(outputs, 3f)));
        Start();
        var root = Spawn(kind, Vector3.zero);
        Run(0.1f);

        var joint = Part(root, part).GetComponent<ConfigurableJoint>();
        var want = Quaternion.Euler(x, 0, z);
        Assert.Equal(force, joint.slerpDrive.maximumForce);
        Assert.Equal(new[] { want.x, want.y, want.z, want.w }, new[] { joint.targetRotation.x, joint.targetRotation.y, joint.targetRotation.z, joint.targetRotation.w },
            (a, b) => Mathf.Abs(a - b) < 1e-4f);
    }

    [Fact]
    public void TheDronesRotorsPushItsBody()
    {
        // half thrust, tilted half way about x: four rotors of 60 N, 10 degrees off up, on a 40 kg body for one 0.02 s step
        UserFile("ReinforcedBots/drone_brain.bin", BrainTests.Constant(50, 0, 1.5f, 0, 0, 1.5f, 0, 0, 1.5f, 0, 0, 1.5f, 0));
        Start();
        var drone = Spawn("HeavyDrone", Vector3.zero);
        Mod.OnUpdate();
        Mod.OnFixedUpdate();

        Assert.Contains("Heavy Drone spawned: brain attached", Log.ToString());
        var v = Part(drone, "Body").GetComponent<Rigidbody>().velocity;
        // Traced through Act: thrust (0 + 1) * 0.5 * 120 = 60 N, and tilt 1.5 / 3 * 20 = 10
        // degrees. The four pushes give 240 N / 40 kg * 0.02 s = 0.12 m/s, because the first tick
        // decides and pushes at once.
        Assert.Equal(0f, Vector3.Distance(Quaternion.Euler(10, 0, 0) * Vector3.up * (4 * 60f / 40f * 0.02f), v), 5);
    }

    [Fact]
    public void ADroneOnItsBackIsSetUprightAfterItsWait()
    {
        Start();
        var drone = Spawn("HeavyDrone", Vector3.zero);
        var body = Part(drone, "Body");
        Run(0.1f);
        body.rotation = Quaternion.Euler(0, 0, 180);
        body.position = new Vector3(0, 1, 0);

        // The drone counts as down while up.y is below 0.3, and Stand is called once more than 5 s
        // have built up. At 4 s it is still on its back, and by 6 s it is level at its 0.4 m pose
        // height.
        Run(4f);
        Assert.True(body.up.y < 0);
        Run(2f);
        Assert.True(body.up.y > 0.99f);
        Assert.Equal(0.4f, body.position.y, 3);
    }

    [Fact]
    public void ARobotMissingAPartIsLeftAloneAndTheOthersGoOn()
    {
        Start();
        var broken = Spawn("Atlas", Vector3.zero);
        // The part is removed before the first step, so setting up this robot fails and it is
        // logged and skipped.
        UnityEngine.Object.Destroy(Part(broken, "ShinL").gameObject);
        var izh = Spawn("Izhevsk", new Vector3(5, 0, 0));
        Run(0.1f);

        Assert.Contains("Couldn't set up a spawned robot: System.Exception: the Atlas prefab has no part called ShinL", Log.ToString());
        Assert.Equal(0f, Part(broken, "ThighL").GetComponent<ConfigurableJoint>().slerpDrive.maximumForce);
        Assert.NotEqual(0f, Part(izh, "UpperFL").GetComponent<ConfigurableJoint>().slerpDrive.maximumForce);
    }

    [Fact]
    public void AnAtlasDownOnTheFloorForOver15sIsStoodBackUp()
    {
        Start();
        var atlas = Spawn("Atlas", new Vector3(2, 0, 3));
        Run(0.1f);
        foreach (var t in atlas.GetComponentsInChildren<Transform>(true)) t.position = new Vector3(t.position.x, 0.15f, t.position.z);
        var pelvis = Part(atlas, "Pelvis");

        // All parts lie at 0.15 m. They are unchanged at 14 s and back at their table heights, 1 m
        // and 1.35 m, by 16 s.
        Run(14f);
        Assert.Equal(0.15f, pelvis.position.y, 3);
        Run(2f);
        Assert.Equal(1f, pelvis.position.y, 3);
        Assert.Equal(1.35f, Part(atlas, "Torso").position.y, 3);
    }

    [Fact]
    public void ARobotBackFromThePoolStandsWhereItNowIs()
    {
        Start();
        var izh = Spawn("Izhevsk", Vector3.zero);
        Run(0.1f);
        izh.SetActive(false);
        Run(0.1f);
        izh.transform.SetPositionAndRotation(new Vector3(10, 0, 5), Quaternion.Euler(0, 90, 0));
        izh.SetActive(true);
        Run(0.02f);

        var body = Part(izh, "Body");
        Assert.Equal(10f, body.position.x, 3);
        Assert.Equal(0.8f, body.position.y, 3);
        Assert.Equal(90f, body.rotation.eulerAngles.y, 2);
        // Its offset (-0.3, -0.4) in x and z, turned 90 degrees about y, becomes (-0.4, 0.3),
        // which puts it at (9.6, 5.3).
        var leg = Part(izh, "UpperRL").position;   // its rear left leg, turned with it
        Assert.Equal((9.6f, 5.3f), (leg.x, leg.z), (a, b) => Mathf.Abs(a.Item1 - b.Item1) < 1e-3f && Mathf.Abs(a.Item2 - b.Item2) < 1e-3f);
    }
}

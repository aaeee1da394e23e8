// Stand-in for BoneLib and Marrow: the gun hook, the pool's Poolee and crate with its barcode, and
// a spawner that builds each of the eight robots' prefabs as plain GameObjects standing on the
// floor: a root with a Poolee, and a child for every part its class looks up by name.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace BoneLib
{
    public static class Hooking
    {
        public static event Action<Gun> OnPostFireGun;
        internal static void Fired(Gun gun) => OnPostFireGun?.Invoke(gun);
    }
}

namespace Il2CppSLZ.Marrow
{
    public sealed class Gun : Component
    {
        public void Fire() => BoneLib.Hooking.Fired(this);
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed class Barcode
    {
        public string _id;
    }

    public sealed class SpawnableCrate
    {
        public Barcode Barcode;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public sealed class Poolee : Component
    {
        public SpawnableCrate SpawnableCrate;
    }

    public static class AssetSpawner
    {
        // per part: name, place over the root, shape ('b' box of w x h x d, 'c' upright capsule of
        // radius w and height h, 's' sphere of radius w), in a one-metre robot
        private static readonly (string name, float x, float y, float z, char shape, float w, float h, float d)[] Humanoid =
        {
            ("Pelvis", 0, 1f, 0, 'b', .3f, .2f, .2f), ("Torso", 0, 1.35f, 0, 'b', .4f, .45f, .25f),
            ("ThighL", -.12f, .75f, 0, 'c', .08f, .45f, 0), ("ShinL", -.12f, .35f, 0, 'c', .07f, .4f, 0), ("FootL", -.12f, .05f, .05f, 'b', .12f, .1f, .25f),
            ("ThighR", .12f, .75f, 0, 'c', .08f, .45f, 0), ("ShinR", .12f, .35f, 0, 'c', .07f, .4f, 0), ("FootR", .12f, .05f, .05f, 'b', .12f, .1f, .25f),
            ("UpperArmL", -.3f, 1.4f, 0, 'c', .06f, .35f, 0), ("ForearmL", -.3f, 1.1f, 0, 'c', .05f, .3f, 0),
            ("UpperArmR", .3f, 1.4f, 0, 'c', .06f, .35f, 0), ("ForearmR", .3f, 1.1f, 0, 'c', .05f, .3f, 0),
        };

        private static readonly (string, float, float, float, char, float, float, float)[] Walker =
        {
            ("Body", 0, .8f, 0, 'b', .5f, .3f, 1f),
            ("UpperFL", -.3f, .6f, .4f, 'c', .08f, .4f, 0), ("LowerFL", -.3f, .25f, .4f, 'c', .06f, .5f, 0),
            ("UpperFR", .3f, .6f, .4f, 'c', .08f, .4f, 0), ("LowerFR", .3f, .25f, .4f, 'c', .06f, .5f, 0),
            ("UpperRL", -.3f, .6f, -.4f, 'c', .08f, .4f, 0), ("LowerRL", -.3f, .25f, -.4f, 'c', .06f, .5f, 0),
            ("UpperRR", .3f, .6f, -.4f, 'c', .08f, .4f, 0), ("LowerRR", .3f, .25f, -.4f, 'c', .06f, .5f, 0),
        };

        private static readonly (string, float, float, float, char, float, float, float)[] Drone =
        {
            ("Body", 0, .4f, 0, 'b', .8f, .25f, .8f),
            ("RotorFL", -.5f, .5f, .5f, 's', .25f, 0, 0), ("RotorFR", .5f, .5f, .5f, 's', .25f, 0, 0),
            ("RotorRL", -.5f, .5f, -.5f, 's', .25f, 0, 0), ("RotorRR", .5f, .5f, -.5f, 's', .25f, 0, 0),
        };

        // per crate: its parts, their scale, and the main body's mass
        private static readonly Dictionary<string, ((string name, float x, float y, float z, char shape, float w, float h, float d)[] parts, float scale, float mass)> Crates =
            new Dictionary<string, ((string, float, float, float, char, float, float, float)[], float, float)>
        {
            ["zalbetor.reienforedbots.Spawnable.Atlas"] = (Humanoid, 1f, 1f),
            ["zalbetor.reienforedbots.Spawnable.AdvancedAtlas"] = (Humanoid, 1f, 1f),
            ["zalbetor.reienforedbots.Spawnable.SmartAdvancedAtlas"] = (Humanoid, 1f, 1f),
            ["zalbetor.reienforedbots.Spawnable.G1"] = (Humanoid, .7f, 1f),
            ["zalbetor.reienforedbots.Spawnable.Izhevsk"] = (Walker, 1f, 1f),
            ["zalbetor.reienforedbots.Spawnable.Spot"] = (Walker, .6f, 1f),
            ["zalbetor.reienforedbots.Spawnable.BullCrab"] = (Walker, .8f, 1f),
            ["zalbetor.reienforedbots.Spawnable.HeavyDrone"] = (Drone, 1f, 40f),
        };

        // spawn a crate's robot standing on the floor at a place, facing a heading
        public static GameObject Spawn(string barcode, Vector3 position, Quaternion rotation)
        {
            var crate = Crates[barcode];
            var root = new GameObject(barcode.Substring(barcode.LastIndexOf('.') + 1));
            root.transform.SetPositionAndRotation(position, rotation);
            root.AddComponent<Poolee>().SpawnableCrate = new SpawnableCrate { Barcode = new Barcode { _id = barcode } };
            float s = crate.scale;
            for (int i = 0; i < crate.parts.Length; i++)
            {
                var p = crate.parts[i];
                var part = new GameObject(p.name);
                part.transform.SetParent(root.transform);
                part.transform.SetPositionAndRotation(root.transform.TransformPoint(new Vector3(p.x, p.y, p.z) * s), rotation);
                // the main body weighs what the crate says, each other part 1
                part.AddComponent<Rigidbody>().mass = i == 0 ? crate.mass : 1f;
                if (p.shape == 'b') part.AddComponent<BoxCollider>().size = new Vector3(p.w, p.h, p.d) * s;
                else if (p.shape == 'c') { var c = part.AddComponent<CapsuleCollider>(); c.radius = p.w * s; c.height = p.h * s; }
                else part.AddComponent<SphereCollider>().radius = p.w * s;
                if (i == 0) continue;
                var joint = part.AddComponent<ConfigurableJoint>();
                joint.lowAngularXLimit.limit = -60f;
                joint.highAngularXLimit.limit = 60f;
                joint.angularZLimit.limit = 30f;
            }
            return root;
        }
    }
}

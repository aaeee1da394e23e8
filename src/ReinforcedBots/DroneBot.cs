using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReinforcedBots
{
    // A spawned Heavy Drone: a body and four rotors, each pushing on the body where it
    // sits, and a brain that has to learn to hover and fly with them.
    public sealed class DroneBot : IBot
    {
        /// <summary>
        /// There are 22 body values plus 7 for each of four rotors: 22 + 28 = 50.
        /// </summary>
        public const int Observations = 50;
        /// <summary>
        /// These are three per rotor, in PartNames order.
        /// </summary>
        public const int Actions = 12;

        private const float DecisionEvery = 0.06f;
        private const float MaxThrust = 120f;
        private const float MaxTilt = 20f;
        private const float Hover = 3f;
        private const int OwnLayer = 10;
        private const int WorldMask = ~(1 << OwnLayer);

        /// <summary>
        /// Body comes first, so rotor i uses action block i - 1.
        /// </summary>
        private static readonly string[] PartNames = { "Body", "RotorFL", "RotorFR", "RotorRL", "RotorRR" };

        private readonly Brain _brain;
        private readonly List<Part> _parts = new List<Part>();
        private readonly float[] _obs = new float[Observations];
        private readonly float[] _act = new float[Actions];
        private Vector3 _target;
        private Vector3 _home;
        private float _speed;
        private float _height;
        private float _downFor;
        private float _moodFor;
        private bool _flying;
        private Vector3 _frameFwd = Vector3.forward;
        private Quaternion _frame = Quaternion.identity;
        private float _sinceDecision = 1;

        public GameObject Root { get; }
        public bool Alive => Root != null && _parts.Count > 0 && _parts[0].rb != null;

        private class Part
        {
            public Transform t;
            public Rigidbody rb;
            public Vector3 startPos;
            public Quaternion startRot;
            public Vector3 push;     // the force it last gave, in the world
        }

        public DroneBot(GameObject root, Brain brain)
        {
            Root = root;
            _brain = brain;
            var all = root.GetComponentsInChildren<Transform>(true);
            foreach (var name in PartNames)
            {
                Transform t = null, pose = null;
                // There is no break, so the last matching name wins.
                foreach (var x in all)
                {
                    if (x.name == name) t = x;
                    else if (x.name == "Pose_" + name) pose = x;
                }
                if (t == null) throw new Exception("the Heavy Drone prefab has no part called " + name);
                if (pose == null) pose = t;
                _parts.Add(new Part
                {
                    t = t,
                    rb = t.GetComponent<Rigidbody>(),
                    startPos = root.transform.InverseTransformPoint(pose.position),
                    startRot = Quaternion.Inverse(root.transform.rotation) * pose.rotation
                });
            }
            _home = Body.position;
            // It starts 3 m over its spawn, not flying, and picks a first point after 1 to 3 s.
            _target = Body.position + Vector3.up * Hover;
            _moodFor = UnityEngine.Random.Range(1f, 3f);
        }

        private Rigidbody Body => _parts[0].rb;

        public void FixedTick(float dt)
        {
            var to = _target - Body.position; to.y = 0;
            // The heading updates only beyond 0.1 m, so it holds while hovering over the target.
            if (to.sqrMagnitude > 0.01f) _frameFwd = to.normalized;
            _frame = Quaternion.LookRotation(_frameFwd, Vector3.up);
            _sinceDecision += dt;
            if (_sinceDecision >= DecisionEvery)
            {
                _sinceDecision = 0;
                Think(DecisionEvery);
                Observe();
                _brain.Run(_obs, _act);
                Act();
            }
            // a force lasts one physics step, so the rotors push on every step
            for (int i = 1; i < _parts.Count; i++) Body.AddForceAtPosition(_parts[i].push, _parts[i].rb.position);
        }

        // Where to fly and when, and when it has crashed. None of this is asking the network.
        private void Think(float dt)
        {
            var p = Body.position;
            bool hit = Physics.Raycast(p, Vector3.down, out var hh, 20f, WorldMask, QueryTriggerInteraction.Ignore);
            // With no ground within 20 m, the height reads 20 and the ground is taken as 3 m
            // below.
            float groundY = hit ? hh.point.y : p.y - Hover;
            _height = hit ? hh.distance : 20f;
            // upside down, or lying on the ground below its pose
            bool fallen = Body.transform.up.y < 0.3f || (hit && hh.distance < 0.25f);
            _downFor = fallen ? _downFor + dt : 0;
            // After 5 s fallen, it is set upright on the spot, keeping its yaw.
            if (_downFor > 5f)
            {
                _downFor = 0;
                Stand(new Vector3(p.x, groundY, p.z), Body.rotation.eulerAngles.y);
            }

            _moodFor -= dt;
            var to = _target - p; to.y = 0;
            if (_flying)
            {
                // A flight ends on arriving within 1 m or after 20 s. It then hovers for 3 to 8 s.
                if (to.magnitude < 1f || _moodFor <= 0)
                {
                    // hover where it is for a while
                    _flying = false;
                    _speed = 0;
                    _moodFor = UnityEngine.Random.Range(3f, 8f);
                }
            }
            else if (_moodFor <= 0)
            {
                // a point around home, at its hover height over the ground there
                float bear = UnityEngine.Random.Range(0f, Mathf.PI * 2);
                float reach = UnityEngine.Random.Range(5f, 15f);
                var look = _home + new Vector3(Mathf.Cos(bear) * reach, 0, Mathf.Sin(bear) * reach) + Vector3.up * 10f;
                // The ray is cast from 10 m above home height, 30 m down. A miss uses the ground
                // under it now.
                float there = Physics.Raycast(look, Vector3.down, out var lh, 30f, WorldMask, QueryTriggerInteraction.Ignore) ? lh.point.y : groundY;
                _target = new Vector3(look.x, there + Hover, look.z);
                _flying = true;
                _speed = UnityEngine.Random.Range(1f, 3f);
                _moodFor = 20f;
            }
        }

        // The body level at its pose over the ground, still.
        public void Stand(Vector3 ground, float yaw)
        {
            var rot = Quaternion.Euler(0, yaw, 0);
            foreach (var part in _parts)
            {
                part.rb.velocity = Vector3.zero;
                part.rb.angularVelocity = Vector3.zero;
                part.t.SetPositionAndRotation(ground + rot * part.startPos, rot * part.startRot);
                part.rb.position = part.t.position;
                part.rb.rotation = part.t.rotation;
                // Clearing push keeps the old thrust from firing on the next step.
                part.push = Vector3.zero;
            }
        }

        private void Observe()
        {
            int n = 0;
            void F(float v) => _obs[n++] = v;
            void V(Vector3 v) { _obs[n++] = v.x; _obs[n++] = v.y; _obs[n++] = v.z; }
            void Q(Quaternion q) { _obs[n++] = q.x; _obs[n++] = q.y; _obs[n++] = q.z; _obs[n++] = q.w; }

            var inv = Quaternion.Inverse(_frame);
            var cruise = _frameFwd * _speed;
            var body = Body.position;

            F(Vector3.Distance(cruise, Body.velocity));                    // the error from the speed asked for
            V(inv * cruise);                                               // the speed asked for
            V(inv * Body.velocity);                                        // velocity
            V(inv * Body.angularVelocity);                                 // angular velocity
            Q(Quaternion.FromToRotation(Body.transform.forward, _frameFwd)); // facing
            V(inv * Body.transform.up);                                    // up
            // After clamping to 40 m and dividing by 8, each component stays within ±5.
            V(Vector3.ClampMagnitude(inv * (_target - body), 40f) / 8f);   // the target
            // Height is measured in hover heights: 3 m reads 1, and the 20 m ceiling reads 6.67.
            F(Mathf.Clamp(_height, 0f, 20f) / Hover);                      // the height over the ground
            F(_flying ? 1f : 0f);                                          // on its way, or waiting
            // per rotor: its place relative to the body, the ground under it, and what it last did
            for (int i = 1; i < _parts.Count; i++)
            {
                var rotor = _parts[i].rb.position;
                V(inv * (rotor - body));
                F((Physics.Raycast(rotor, Vector3.down, out var gh, 20f, WorldMask, QueryTriggerInteraction.Ignore) ? gh.distance : 20f) / Hover);
                // Observe runs before Brain.Run, so these are the previous decision's raw actions,
                // which are zero at first.
                for (int k = 0; k < 3; k++) F(_act[(i - 1) * 3 + k]);
            }
            if (n != Observations) throw new Exception("observation count is " + n + ", the brain wants " + Observations);
        }

        // per rotor a thrust and two tilts of its push, about the body's x and z
        private void Act()
        {
            var rot = Body.rotation;
            for (int r = 0; r < 4; r++)
            {
                // An action of -1..1 maps to 0..120 of thrust, and an action of 0 gives 60.
                float thrust = (Mathf.Clamp(_act[r * 3], -1, 1) + 1) * 0.5f * MaxThrust;
                // Each tilt is at most ±20°. The push is turned by the body's rotation at decision
                // time.
                var tilt = Quaternion.Euler(Mathf.Clamp(_act[r * 3 + 1], -1, 1) * MaxTilt, 0, Mathf.Clamp(_act[r * 3 + 2], -1, 1) * MaxTilt);
                _parts[1 + r].push = rot * tilt * Vector3.up * thrust;
            }
        }
    }
}

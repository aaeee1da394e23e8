/*
 * Drives a nine-part jointed walker with a learned controller. Every physics step FixedTick turns
 * toward the current target to set a heading frame that only turns about the vertical axis. Every
 * DecisionEvery seconds, Think handles the ground, fall recovery and when and where to walk;
 * Observe then fills 200 numbers, the brain maps them to 20 actions, and Act turns those into
 * joint target rotations and drive strengths. The parts list is built once, in PartNames order,
 * and both Observe and Act index into that order. Stand puts every part back into the pose
 * captured at construction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReinforcedBots
{
    // A spawned Izhevsk walker: nine parts, eight joints, and a brain that
    // has to learn to stand up and walk with it.
    public sealed class IzhBot : IBot
    {
        public const int Observations = 200;
        public const int Actions = 20;

        /// <summary>
        /// Seconds between brain decisions; with a 0.02 s fixed step that is one decision every
        /// three ticks.
        /// </summary>
        private const float DecisionEvery = 0.06f;
        /// <summary>
        /// Peak slerp-drive force for upper and lower joints; SetStrength scales these by the 0..1
        /// strength, with a 2% floor.
        /// </summary>
        private const float UpperTorque = 3200f;
        private const float LowerTorque = 4200f;
        private const int OwnLayer = 10;
        /// <summary>
        /// Every layer except 10; every ray and overlap query below uses it, so colliders on layer
        /// 10 never count as ground, wall or contact.
        /// </summary>
        private const int WorldMask = ~(1 << OwnLayer);

        /// <summary>
        /// Index 0 is the body, and Act reads each leg as the pair at 1+2k and 2+2k, so reordering
        /// this list changes which joint each brain output drives.
        /// </summary>
        private static readonly string[] PartNames =
        {
            "Body", "UpperFL", "LowerFL", "UpperFR", "LowerFR", "UpperRL", "LowerRL", "UpperRR", "LowerRR"
        };

        private readonly Brain _brain;
        private readonly List<Part> _parts = new List<Part>();
        /// <summary>
        /// Both buffers are reused for every decision; their sizes must match the brain, which the
        /// loader checks.
        /// </summary>
        private readonly float[] _obs = new float[Observations];
        private readonly float[] _act = new float[Actions];
        private Vector3 _target;
        private Vector3 _home;
        private float _speed;
        /// <summary>
        /// Seconds spent fallen, counted in decision steps and reset to 0 as soon as the robot is
        /// upright.
        /// </summary>
        private float _downFor;
        /// <summary>
        /// Countdown for the current walk or idle spell; when it reaches 0, Think ends the walk or
        /// tries to start one.
        /// </summary>
        private float _moodFor;
        private bool _walking;
        /// <summary>
        /// Horizontal unit heading toward the target, kept from the last time the target was more
        /// than 10 cm away.
        /// </summary>
        private Vector3 _frameFwd = Vector3.forward;
        private Quaternion _frame = Quaternion.identity;
        /// <summary>
        /// Starts above DecisionEvery so the very first FixedTick decides at once.
        /// </summary>
        private float _sinceDecision = 1;

        public GameObject Root { get; }
        /// <summary>
        /// False once the root or the body Rigidbody has been destroyed, which Unity's null
        /// comparison reports, or when no parts were found.
        /// </summary>
        public bool Alive => Root != null && _parts.Count > 0 && _parts[0].rb != null;

        private class Part
        {
            public Transform t;
            public Rigidbody rb;
            public ConfigurableJoint joint;
            public Collider[] colliders;
            /// <summary>
            /// Pose relative to the root at construction, taken from the Pose_ object when one
            /// exists; Stand replays it.
            /// </summary>
            public Vector3 startPos;
            public Quaternion startRot;
            public float maxTorque;
            /// <summary>
            /// Last drive strength in 0..1, also fed back to the brain as an observation.
            /// </summary>
            public float strength = 1;
        }

        public IzhBot(GameObject root, Brain brain)
        {
            Root = root;
            _brain = brain;
            // Includes inactive children. For each part name the last exact match wins, and an
            // optional Pose_ object supplies the rest pose.
            var all = root.GetComponentsInChildren<Transform>(true);
            foreach (var name in PartNames)
            {
                Transform t = null, pose = null;
                foreach (var x in all)
                {
                    if (x.name == name) t = x;
                    else if (x.name == "Pose_" + name) pose = x;
                }
                // The exception reaches Scan, which marks the robot as failed and never retries
                // it.
                if (t == null) throw new Exception("the Izhevsk prefab has no part called " + name);
                if (pose == null) pose = t;
                var p = new Part
                {
                    t = t,
                    rb = t.GetComponent<Rigidbody>(),
                    joint = t.GetComponent<ConfigurableJoint>(),
                    colliders = t.GetComponents<Collider>(),
                    startPos = root.transform.InverseTransformPoint(pose.position),
                    startRot = Quaternion.Inverse(root.transform.rotation) * pose.rotation,
                    maxTorque = name.StartsWith("Upper") ? UpperTorque : LowerTorque
                };
                // Every part must carry a Rigidbody; a missing one throws here and fails
                // construction the same way.
                p.rb.solverIterations = 20;
                p.rb.solverVelocityIterations = 8;
                p.rb.maxAngularVelocity = 20;
                _parts.Add(p);
            }
            // parts of one body collide with each other and knock the stance apart on impact
            var cols = root.GetComponentsInChildren<Collider>(true);
            // Every pair of colliders under the root, n(n-1)/2 calls; nine colliders give 36.
            for (var i = 0; i < cols.Length; i++)
                for (var j = i + 1; j < cols.Length; j++)
                    Physics.IgnoreCollision(cols[i], cols[j], true);
            var box = Body.GetComponent<BoxCollider>();
            // Both values are in the body's local space, so the mass centre moves to the middle of
            // its box.
            if (box != null) Body.centerOfMass = box.center;
            _home = Body.position;
            // The first target lies 6 m straight ahead. The robot still idles until _moodFor (2–5
            // s) runs out, but the heading frame already points toward it.
            _target = Body.position + root.transform.forward * 6;
            _moodFor = UnityEngine.Random.Range(2f, 5f);
        }

        private Rigidbody Body => _parts[0].rb;

        public void FixedTick(float dt)
        {
            // the last way we were walking keeps the controls stable between thoughts
            var to = _target - Body.position; to.y = 0;
            // Below 10 cm horizontally (0.01 squared) the direction is unreliable, so the previous
            // heading is kept.
            if (to.sqrMagnitude > 0.01f) _frameFwd = to.normalized;
            _frame = Quaternion.LookRotation(_frameFwd, Vector3.up);
            _sinceDecision += dt;
            if (_sinceDecision < DecisionEvery) return;
            _sinceDecision = 0;
            // Think runs first so the observation sees the newest target and speed. It is passed
            // the nominal interval, not the time actually accumulated.
            Think(DecisionEvery);
            Observe();
            _brain.Run(_obs, _act);
            Act();
        }

        // The world itself: where the ground is, when to stop and go, when it has
        // fallen. None of this is asking the network.
        private void Think(float dt)
        {
            var p = Body.position;
            // Looks for ground up to 5 m below the body; if none is found, the ground is assumed
            // to lie 0.82 m under it.
            bool hit = Physics.Raycast(p, Vector3.down, out var hh, 5f, WorldMask, QueryTriggerInteraction.Ignore);
            float groundY = hit ? hh.point.y : p.y - 0.82f;
            // Fallen means tilted more than about 72.5° from vertical (up.y below 0.3), or the
            // body within 0.4 m of the ground.
            bool fallen = Body.transform.up.y < 0.3f || (hit && hh.distance < 0.4f);
            _downFor = fallen ? _downFor + dt : 0;
            // After 25 s down (about 417 decisions at 0.06 s), the robot is set upright on the
            // ground beneath it, keeping its yaw.
            if (_downFor > 25f)
            {
                _downFor = 0;
                Stand(new Vector3(p.x, groundY, p.z), Body.rotation.eulerAngles.y);
            }

            _moodFor -= dt;
            var to = _target - p; to.y = 0;
            if (_walking)
            {
                // A walk ends on arrival within 1 m or when its 25 s budget runs out; an idle
                // spell of 3–9 s follows.
                if (to.magnitude < 1f || _moodFor <= 0)
                {
                    _walking = false;
                    _speed = 0;
                    _moodFor = UnityEngine.Random.Range(3f, 9f);
                }
            }
            else if (_moodFor <= 0)
            {
                // Pick a nearby spot on about the same level that can be reached in a straight,
                // roomy line. A robot that strayed far from home looks around home instead.
                var from = Vector3.Distance(p, _home) > 25 ? _home : p;
                // Ten random tries at most, with bearing 0–2π and distance 5–16 m. The probe
                // starts 2.5 m above the origin and casts 5 m down, so it finds ground from 2.5 m
                // above to 2.5 m below.
                for (int tries = 0; tries < 10; tries++)
                {
                    float bear = UnityEngine.Random.Range(0f, Mathf.PI * 2);
                    float reach = UnityEngine.Random.Range(5f, 16f);
                    var look = from + new Vector3(Mathf.Cos(bear) * reach, 0, Mathf.Sin(bear) * reach) + Vector3.up * 2.5f;
                    if (!Physics.Raycast(look, Vector3.down, out var lh, 5f, WorldMask, QueryTriggerInteraction.Ignore)) continue;
                    if (Mathf.Abs(lh.point.y - groundY) > 0.6f) continue;            // too far up or down
                    // A 0.5 m sphere swept from 0.6 m above the body to 1.3 m above the spot must
                    // hit nothing, which leaves a lane about a metre wide.
                    var chest = p + Vector3.up * 0.6f;
                    var there = lh.point + Vector3.up * 1.3f - chest;
                    if (!Physics.SphereCast(chest, 0.5f, there.normalized, out _, there.magnitude, WorldMask, QueryTriggerInteraction.Ignore))
                    {
                        // The target is kept 0.5 m above the ground hit.
                        _target = lh.point + Vector3.up * 0.5f;
                        _walking = true;
                        // mostly a normal walk; the odd robot runs
                        _speed = UnityEngine.Random.value < 0.25f
                            ? UnityEngine.Random.Range(2f, 2.8f)
                            : UnityEngine.Random.Range(0.7f, 1.4f);
                        // A walk gets at most 25 s before it gives up.
                        _moodFor = 25f;
                        break;
                    }
                }
                if (!_walking) _moodFor = 2f;                                        // nowhere reachable, try again soon
            }
        }

        // Set every part to its stored pose, standing, still.
        public void Stand(Vector3 ground, float yaw)
        {
            var rot = Quaternion.Euler(0, yaw, 0);
            foreach (var part in _parts)
            {
                part.rb.velocity = Vector3.zero;
                part.rb.angularVelocity = Vector3.zero;
                // startPos is relative to the root and rotated by yaw only, so the stance comes
                // out upright however the robot lay.
                part.t.SetPositionAndRotation(ground + rot * part.startPos, rot * part.startRot);
                part.rb.position = part.t.position;
                part.rb.rotation = part.t.rotation;
                if (part.joint != null)
                {
                    part.joint.targetRotation = Quaternion.identity;
                    SetStrength(part, 1f);
                }
            }
        }

        // Everything the brain is shown: the speed asked for, the body, the ground. No signal
        // can wander; the loader refuses a brain that was trained with a different number of them.
        private void Observe()
        {
            int n = 0;
            void F(float v) => _obs[n++] = v;
            void V(Vector3 v) { _obs[n++] = v.x; _obs[n++] = v.y; _obs[n++] = v.z; }
            void Q(Quaternion q) { _obs[n++] = q.x; _obs[n++] = q.y; _obs[n++] = q.z; _obs[n++] = q.w; }

            var inv = Quaternion.Inverse(_frame);
            // the body is its parts, and the nine are not the same mass; the speed is
            // their mass-weighted average
            var vel = Vector3.zero; float mass = 0;
            foreach (var p in _parts) { vel += p.rb.velocity * p.rb.mass; mass += p.rb.mass; }
            // vel is the velocity of the centre of mass.
            vel /= mass;
            var cruise = _frameFwd * _speed;
            var body = Body.position;

            // Speed error as the length of the gap between desired and actual velocity. Wanting 1
            // m/s forward while drifting 0.5 m/s sideways gives about 1.12.
            F(Vector3.Distance(cruise, vel));
            V(inv * vel);
            V(inv * cruise);
            // Rotation that carries the body's facing onto the heading; identity when it already
            // faces the target.
            Q(Quaternion.FromToRotation(Body.transform.forward, _frameFwd));
            V(inv * Body.transform.up);
            // The goal offset is capped at 40 m and divided by 8, so each component lies in -5..5.
            V(Vector3.ClampMagnitude(inv * (_target - body), 40f) / 8f);
            // how high the ground is under its chest
            F((Physics.Raycast(body, Vector3.down, out var gh, 2.5f, WorldMask, QueryTriggerInteraction.Ignore) ? gh.distance : 2.5f) / 2.5f);
            for (int i = 0; i < _parts.Count; i++)
            {
                var p = _parts[i];
                F(Touching(p) ? 1f : 0f);
                V(inv * p.rb.velocity);
                V(inv * p.rb.angularVelocity);
                // The body part stops after contact and velocities; its offset from itself would
                // be zero, and its orientation is given above.
                if (i == 0) continue;
                V(inv * (p.rb.position - body));
                // A world-space rotation, not turned into the heading frame like the vectors.
                Q(p.rb.rotation);
                F(p.strength);
            }
            // a grid of ground heights around the body and ahead of it
            var across = _frame * Vector3.right;
            var ahead = _frameFwd;
            // A 7×7 grid at 0.4 m spacing, 1.2 m to each side, rows from 0.8 m behind to 1.6 m
            // ahead, sampled 0.2 m above the body.
            for (int row = 0; row < 7; row++)
            for (int col = 0; col < 7; col++)
            {
                var spot = body + across * ((col - 3) * 0.4f) + ahead * ((row - 2) * 0.4f) + Vector3.up * 0.2f;
                float height;
                // A probe inside geometry reads 0.5, the top of the range. Otherwise the ground's
                // height relative to the body is divided by 1.6 and clamped to -1.5..0.5, so
                // ground 0.8 m below reads -0.5 and no ground within 4 m reads -1.5.
                if (Physics.CheckSphere(spot, 0.03f, WorldMask, QueryTriggerInteraction.Ignore)) height = 0.5f;
                else if (Physics.Raycast(spot, Vector3.down, out var h, 4f, WorldMask, QueryTriggerInteraction.Ignore))
                    height = Mathf.Clamp((h.point.y - body.y) / 1.6f, -1.5f, 0.5f);
                else height = -1.5f;
                F(height);
            }
            // and the headroom above, here and one step ahead
            for (int row = 0; row < 2; row++)
            for (int col = 0; col < 3; col++)
            {
                var spot = body + across * ((col - 1) * 0.3f) + ahead * (row * 0.6f) + Vector3.up * 0.7f;
                float head;
                // Inside geometry reads 0, a ceiling within 2 m reads half its distance, and open
                // space reads 1.
                if (Physics.CheckSphere(spot, 0.03f, WorldMask, QueryTriggerInteraction.Ignore)) head = 0;
                else head = Physics.Raycast(spot, Vector3.up, out var hh, 2f, WorldMask, QueryTriggerInteraction.Ignore)
                    ? hh.distance * 0.5f : 1f;
                F(head);
            }
            // Stops rather than hand the brain a shifted vector if this layout and Observations
            // ever disagree.
            if (n != Observations) throw new Exception("observation count is " + n + ", the brain wants " + Observations);
        }

        /// <summary>
        /// True when any capsule, sphere or box collider of the part, grown by 1 cm, overlaps world
        /// geometry; other collider kinds are never checked. TryCast gives null when the collider
        /// is not that kind.
        /// </summary>
        private static bool Touching(Part p)
        {
            foreach (var c in p.colliders)
            {
                if (c == null) continue;
                var capsule = c.TryCast<CapsuleCollider>();
                if (capsule != null)
                {
                    // Half the straight segment between the end caps, along the transform's up
                    // axis: height 1 and radius 0.2 give 0.3 each way.
                    var axis = c.transform.up * Mathf.Max(0, capsule.height * 0.5f - capsule.radius);
                    var center = c.transform.TransformPoint(capsule.center);
                    if (Physics.CheckCapsule(center - axis, center + axis, capsule.radius + 0.01f, WorldMask, QueryTriggerInteraction.Ignore))
                        return true;
                    continue;
                }
                var sphere = c.TryCast<SphereCollider>();
                if (sphere != null)
                {
                    if (Physics.CheckSphere(c.transform.TransformPoint(sphere.center), sphere.radius + 0.01f, WorldMask, QueryTriggerInteraction.Ignore))
                        return true;
                    continue;
                }
                var box = c.TryCast<BoxCollider>();
                if (box != null && Physics.CheckBox(c.transform.TransformPoint(box.center), box.size * 0.5f + new Vector3(0.01f, 0.01f, 0.01f), c.transform.rotation, WorldMask, QueryTriggerInteraction.Ignore))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Five outputs per leg, in leg order: upper bend, upper swing, lower bend, upper strength,
        /// lower strength, so 4×5 = 20. The lower joint gets no swing. Leg parts must have joints,
        /// because nothing here checks for one.
        /// </summary>
        private void Act()
        {
            int i = 0;
            for (int leg = 0; leg < 4; leg++)
            {
                var upper = _parts[1 + leg * 2];
                var lower = _parts[2 + leg * 2];
                SetTarget(upper, _act[i++], _act[i++]);
                SetTarget(lower, _act[i++], 0);
                // An output of -1 maps to strength 0, 0 to 0.5, and 1 to full.
                SetStrength(upper, (Mathf.Clamp(_act[i++], -1, 1) + 1) * 0.5f);
                SetStrength(lower, (Mathf.Clamp(_act[i++], -1, 1) + 1) * 0.5f);
            }
        }

        /// <summary>
        /// Maps x in -1..1 linearly onto the joint's low..high X limit, so limits of -40 and 60
        /// with x = 0 give a 10° bend. z scales the single Z limit on either side.
        /// </summary>
        private static void SetTarget(Part p, float x, float z)
        {
            var j = p.joint;
            float bend = Mathf.Lerp(j.lowAngularXLimit.limit, j.highAngularXLimit.limit, (Mathf.Clamp(x, -1, 1) + 1) * 0.5f);
            float swing = j.angularZLimit.limit * Mathf.Clamp(z, -1, 1);
            j.targetRotation = Quaternion.Euler(bend, 0, swing);
        }

        /// <summary>
        /// JointDrive is a struct, so it is copied, changed and written back. The 2% floor means s
        /// = 0 still leaves an upper joint 64 of force (0.02 × 3200).
        /// </summary>
        private static void SetStrength(Part p, float s)
        {
            p.strength = s;
            var d = p.joint.slerpDrive;
            d.maximumForce = Mathf.Max(0.02f, s) * p.maxTorque;
            p.joint.slerpDrive = d;
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReinforcedBots
{
    /// <summary>
    /// A full-size Atlas from the Marrow GymZero Robots prefab.
    /// 227 observations (232 with the motion clip), 30 actions.
    /// </summary>
    public sealed class AtlasBot : IBot
    {
        /// <summary>
        /// Counts: 19 body and heading values, 7 for the pelvis, 15 for each of the other 11 parts
        /// (165) and 36 ground-scan heights. 19 + 7 + 165 + 36 = 227.
        /// </summary>
        public const int Observations = 227;
        /// <summary>
        /// There are 19 joint targets: torso 3, each thigh and foot 2, each upper arm 2, each shin
        /// and forearm 1. Then come 11 strengths, one per jointed part, for 30 in all. Act reads
        /// them in that order.
        /// </summary>
        public const int Actions = 30;
        private const float StandHeight = 1.9f;
        private const float DecisionEvery = 0.06f;

        private const float TargetSign = -1f;

        // the ground scan ahead: three lines of twelve steps
        private const int ScanLines = 3, ScanSteps = 12;

        /// <summary>
        /// This is 227 plus the phase sine and cosine and a three-way clip one-hot.
        /// </summary>
        public const int MotionObservations = 232;
        private const float PersonPelvis = 1.0514f;  // the mocap person it was rescaled from

        public GameObject Root { get; }
        public Vector3 Position => _parts[0].rb.position;
        /// <summary>
        /// True once the hips have stayed low for more than half a second of decisions.
        /// </summary>
        public bool Down => _downFor > 0.5f;
        public bool Alive => Root != null && _parts.Count > 0 && _parts[0].rb != null;

        private readonly List<Part> _parts = new List<Part>();

        // the twelve parts, in the order atlas_train.py's PART_NAMES lists them
        private static readonly string[] PartNames = {
            "Pelvis", "Torso", "ThighL", "ShinL", "FootL", "ThighR", "ShinR", "FootR",
            "UpperArmL", "ForearmL", "UpperArmR", "ForearmR"
        };

        private class Part
        {
            public Transform t;
            public Rigidbody rb;
            public ConfigurableJoint joint;  // null on the pelvis
            public Collider[] colliders;
            public Vector3 startPos;
            public Quaternion startRot;      // local to the root, so the whole Atlas turns
            public Vector2 x;                // ranges in its own degrees
            public Vector2 z;
            public Vector2 y;
            public float maxTorque;
            public bool touching;
            public float strength = 1f;
        }

        private const int OwnLayer = 10;       // the Atlas's own parts do not collide with it
        /// <summary>
        /// All world rays and overlap tests use this mask, so colliders on OwnLayer are never hit.
        /// </summary>
        private const int WorldMask = ~(1 << OwnLayer);

        // the motion clips: their length in seconds and the speed they walk at
        private static readonly float[] ClipDuration = { 7.9583f, 1.2917f, 0.5833f };  // stand, walk1, walk3
        private static readonly float[] ClipSpeed = { 0f, 0.9714f, 5.746f };

        private readonly HashSet<int> _own = new HashSet<int>();   // the Atlas's own rigidbodies
        private readonly bool _motion;
        private float _phase;          // 0..1 through the clip
        private float _idleFor;        // how long standing still, and going again after this
        private float _walkSpeed;       // what to go back to; Speed is 0 while it waits
        private int _clip = 1;
        private Vector3 _frameFwd = Vector3.forward;
        private Quaternion _frame = Quaternion.identity;

        public void FixedTick(float dt)
        {
            // the heading it walks along: toward the target, kept while it is close
            Vector3 pelvis = Pelvis.position;
            Vector3 dir = _target - pelvis;
            dir.y = 0f;
            // 0.04 is 0.2 m squared. Closer than that the last heading is kept, so it does not
            // swing about while on the target.
            if (dir.sqrMagnitude > 0.04f) _frameFwd = dir.normalized;
            _frame = Quaternion.LookRotation(_frameFwd, Vector3.up);

            if (_motion)
            {
                // Below 0.2 it uses stand, below 2.2 walk1, and otherwise walk3.
                _clip = Speed < 0.2f ? 0 : Speed < 2.2f ? 1 : 2;
                // the clip plays at the commanded speed over its own, scaled to these legs
                float rate = 1f;
                if (_clip != 0)
                {
                    // Example: a pelvis 0.95 above the root gives a ratio of 0.9036, so walk1 runs
                    // at 0.878. A Speed of 1.5 then asks a rate of 1.71, which is clamped to 1.6.
                    float clipSpeed = ClipSpeed[_clip] * _legRatio;
                    rate = _clip == 1
                        ? Mathf.Clamp(Speed / clipSpeed, 0.6f, 1.6f)
                        : Mathf.Clamp(Speed / clipSpeed, 0.45f, 1.1f);
                }
                // The phase wraps within [0, 1). At rate 1, walk1 completes a cycle every 1.29 s.
                _phase = Mathf.Repeat(_phase + dt * rate / ClipDuration[_clip], 1f);
            }

            _sinceDecision += dt;
            // _sinceDecision starts at 1, so the first tick decides at once. Any excess over
            // DecisionEvery is dropped on reset.
            if (_sinceDecision < DecisionEvery) return;
            _sinceDecision = 0f;

            // Roam is given the fixed DecisionEvery, not the time actually elapsed.
            Roam(DecisionEvery);
            Observe();
            _brain.Run(_obs, _act);
            Act();
        }

        // ---------------- exploring and staying up ----------------

        private Vector3 _target;       // the point it is walking to
        private Vector3 _home;
        private float _downFor;        // seconds its hips have been on the floor
        private float _retargetIn;     // when to find somewhere new even if it has not arrived

        /// <summary>how fast it is driven along the way; 0 holds still</summary>
        public float Speed;

        /// <summary>walk to CommandTarget, never choosing a point of its own</summary>
        public bool Commanded;

        /// <summary>where a commanded robot walks to. Its own position otherwise means nothing.</summary>
        public Vector3 CommandTarget;

        // ---------------- control ----------------

        private readonly Brain _brain;
        private readonly float[] _obs;
        private readonly float[] _act = new float[Actions];
        private float _sinceDecision = 1f;
        private float _legRatio = 1f;

        public AtlasBot(GameObject root, Brain brain, float speed, bool armsHitBody = false, bool motion = false)
        {
            Root = root;
            _brain = brain;
            Speed = speed;
            _motion = motion;
            _walkSpeed = speed;
            // The length is fixed by the motion flag. Observe throws if it fills a different
            // count.
            _obs = new float[motion ? MotionObservations : Observations];
            // A random start phase keeps robots spawned together from stepping in unison.
            _phase = UnityEngine.Random.value;

            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            foreach (string n in PartNames)
            {
                Transform t = null;
                foreach (Transform c in all) if (c.name == n) { t = c; break; }
                // A missing part stops construction. Each part is also expected to carry a
                // Rigidbody.
                if (t == null) throw new Exception("the Atlas prefab has no part called " + n);

                var p = new Part
                {
                    t = t,
                    rb = t.GetComponent<Rigidbody>(),
                    joint = t.GetComponent<ConfigurableJoint>(),
                    colliders = t.GetComponents<Collider>()
                };

                // the pose it stands in, or the part itself where there is none
                Transform pose = null;
                // An optional Pose_ transform holds the standing pose. Without it, the part's own
                // spawn placement is used.
                foreach (Transform c in all) if (c.name == "Pose_" + n) { pose = c; break; }
                if (pose == null) pose = t;

                // These are kept relative to the root, so Stand can rebuild the pose at any point
                // and yaw.
                p.startPos = root.transform.InverseTransformPoint(pose.position);
                p.startRot = Quaternion.Inverse(root.transform.rotation) * pose.rotation;

                p.rb.solverIterations = 20;
                p.rb.solverVelocityIterations = 8;
                p.rb.maxAngularVelocity = 25f;

                Ranges(n, p);
                _parts.Add(p);
                _own.Add(p.rb.GetInstanceID());
            }

            // The last Head found wins. Without one, the torso is used for head height.
            foreach (Transform t in all) if (t.name == "Head") _head = t;
            if (_head == null) _head = _parts[1].t;

            // Its own parts do not collide, except a leg with a leg of the other side,
            // and with armsHitBody an arm with the body.
            Collider[] cols = root.GetComponentsInChildren<Collider>(true);
            // Every ordered pair is visited, including colliders on the same rigidbody. Each pair
            // is therefore set twice with the same result.
            foreach (Collider a in cols)
            foreach (Collider b in cols)
            {
                if (a.GetInstanceID() == b.GetInstanceID()) continue;
                string an = a.attachedRigidbody ? a.attachedRigidbody.name : a.name;
                string bn = b.attachedRigidbody ? b.attachedRigidbody.name : b.name;
                // Names come from the attached rigidbody, so several colliders on one part count
                // as that part. The last letter gives the side: ThighL may touch ShinR but never
                // ShinL.
                bool allow = IsLeg(an) && IsLeg(bn) && an[an.Length - 1] != bn[bn.Length - 1];
                allow |= armsHitBody && (ArmHitsBody(an, bn) || ArmHitsBody(bn, an));
                if (!allow) Physics.IgnoreCollision(a, b, true);
            }

            _home = _parts[0].rb.position;
            // _retargetIn starts at 0, so with Speed above zero the first Roam replaces this point
            // at once.
            _target = _home + root.transform.forward * 5f;

            // its pelvis height against the mocap person's, to scale the clip speeds
            _legRatio = _parts[0].startPos.y / PersonPelvis;
        }

        /// <summary>an arm that may swing into another part: the forearm into the body, the upper arm only into the pelvis</summary>
        private static bool ArmHitsBody(string arm, string body) =>
            (arm.StartsWith("Forearm") && (body == "Torso" || body == "Pelvis")) ||
            (arm.StartsWith("UpperArm") && body == "Pelvis");

        private static bool IsLeg(string n) =>
            n.StartsWith("Thigh") || n.StartsWith("Shin") || n.StartsWith("Foot");

        // the joint ranges in degrees and the drive's torque ceiling, per part
        private static void Ranges(string name, Part p)
        {
            // Axes left unset stay (0, 0), and Act skips them without using an action. Only the
            // torso drives y, and shins and forearms drive x alone.
            if (name == "Torso") { p.x = new Vector2(-15f, 45f); p.z = new Vector2(-15f, 15f); p.y = new Vector2(-25f, 25f); p.maxTorque = 1200f; }
            else if (name.StartsWith("Thigh")) { p.x = new Vector2(-100f, 30f); p.z = new Vector2(-25f, 25f); p.maxTorque = 1500f; }
            else if (name.StartsWith("Shin")) { p.x = new Vector2(0f, 130f); p.maxTorque = 1500f; }
            else if (name.StartsWith("Foot")) { p.x = new Vector2(-35f, 40f); p.z = new Vector2(-15f, 15f); p.maxTorque = 600f; }
            else if (name == "UpperArmR") { p.x = new Vector2(-150f, 60f); p.z = new Vector2(-10f, 90f); p.maxTorque = 500f; }
            else if (name == "UpperArmL") { p.x = new Vector2(-150f, 60f); p.z = new Vector2(-90f, 10f); p.maxTorque = 500f; }
            else if (name.StartsWith("Forearm")) { p.x = new Vector2(-140f, 0f); p.maxTorque = 350f; }
        }

        /// <summary>the ground height under a point, or the fallback where there is none</summary>
        private float GroundBelow(Vector3 p, float fallback)
        {
            // The ray starts 0.5 m above the point and looks 6 m down. It finds ground from 0.5 m
            // above the point to 5.5 m below.
            return Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit h, 6f,
                       WorldMask, QueryTriggerInteraction.Ignore) ? h.point.y : fallback;
        }

        /// <summary>
        /// Wander: stand it back up after a long fall, and pick a new point around home
        /// when it arrives or has been going too long.
        /// </summary>
        private void Roam(float dt)
        {
            Vector3 pelvis = Pelvis.position;
            // With no ground found, the fallback puts the hips 1 m up, which never counts as down.
            float ground = GroundBelow(pelvis, pelvis.y - 1f);

            // Hips less than 0.55 m above the ground add time. Any decision above that resets it.
            _downFor = pelvis.y - ground < 0.55f ? _downFor + dt : 0f;
            // After 15 s down, it is rebuilt standing on the spot, keeping the pelvis's yaw.
            if (_downFor > 15f)
            {
                _downFor = 0f;
                Stand(new Vector3(pelvis.x, ground, pelvis.z), Pelvis.rotation.eulerAngles.y);
            }

            // A commanded robot follows CommandTarget at every decision and skips idling and point
            // picking.
            if (Commanded) { _target = CommandTarget; return; }
            if (_motion && _walkSpeed > 0f)
            {
                // with the clip it stops at each point for a while before walking on
                Vector3 away = _target - pelvis;
                away.y = 0f;
                // Arriving within 1.2 m pauses it for 3 to 8 s. Speed goes to 0, and _walkSpeed
                // keeps the pace.
                if (Speed > 0f && away.magnitude < 1.2f)
                {
                    Speed = 0f;
                    _idleFor = UnityEngine.Random.Range(3f, 8f);
                    return;
                }
                if (Speed <= 0f)
                {
                    _idleFor -= dt;
                    if (_idleFor > 0f) return;
                    // Zeroing _retargetIn makes it pick a new point as it resumes.
                    Speed = _walkSpeed;
                    _retargetIn = 0f;
                }
            }
            // Without the clip, a Speed of 0 means it neither walks nor picks new points.
            if (Speed <= 0f) return;

            _retargetIn -= dt;
            Vector3 to = _target - pelvis;
            to.y = 0f;
            // A new point is picked only on arrival within 1.2 m or after 40 s.
            if (to.magnitude >= 1.2f && _retargetIn > 0f) return;

            // a fresh point around home it can walk to without a wall or a step between
            for (int attempt = 0; attempt < ScanSteps; attempt++)
            {
                float yaw = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float reach = UnityEngine.Random.Range(4f, 12f);
                Vector3 probe = _home + new Vector3(Mathf.Cos(yaw) * reach, 0f, Mathf.Sin(yaw) * reach);
                // The ray is cast from 2 m above home height for 4 m, so only ground within 2 m of
                // home's height qualifies.
                if (!Physics.Raycast(probe + Vector3.up * 2f, Vector3.down, out RaycastHit h, 4f,
                        WorldMask, QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(h.point.y - ground) > 0.6f) continue;     // a step, a ledge, the roof

                Vector3 chest = pelvis + Vector3.up * 0.3f;
                // This is the sight line from 0.3 m above the pelvis to 1 m above the point.
                Vector3 to2 = h.point + Vector3.up * 1f - chest;
                if (Physics.Raycast(chest, to2.normalized, to2.magnitude,
                        WorldMask, QueryTriggerInteraction.Ignore)) continue;  // a wall before it gets there

                // the point where its feet stand, raised to hip height
                _target = h.point + Vector3.up * 0.6f;
                break;
            }
            _retargetIn = 40f;
        }

        private Rigidbody Pelvis => _parts[0].rb;
        private Rigidbody Torso => _parts[1].rb;

        /// <summary>
        /// Put it on its feet at a point. Positions are recomputed from the pose's
        /// local offsets exactly as the spawn does.
        /// </summary>
        public void Stand(Vector3 ground, float yaw)
        {
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            foreach (Part p in _parts)
            {
                // Velocities are cleared so the rebuilt pose does not carry the fall's motion.
                p.rb.velocity = Vector3.zero;
                p.rb.angularVelocity = Vector3.zero;
                p.t.SetPositionAndRotation(ground + rot * p.startPos, rot * p.startRot);
                // the rigidbody keeps its old pose until the next physics step unless set too
                p.rb.position = p.t.position;
                p.rb.rotation = p.t.rotation;
                if (p.joint != null)
                {
                    // Joints go back to rest at full strength, so it does not start limp.
                    p.joint.targetRotation = Quaternion.identity;
                    SetStrength(p, 1f);
                }
            }
        }

        // ---------------- observation ----------------

        private readonly Transform _head;

        private void Observe()
        {
            int i = 0;
            // These helpers write in order and advance i. The order is the network's input layout.
            void F(float v) => _obs[i++] = v;
            void V(Vector3 v) { _obs[i++] = v.x; _obs[i++] = v.y; _obs[i++] = v.z; }
            void Q(Quaternion q) { _obs[i++] = q.x; _obs[i++] = q.y; _obs[i++] = q.z; _obs[i++] = q.w; }

            // everything is seen in the frame of the heading it walks along
            Quaternion inv = Quaternion.Inverse(_frame);

            Vector3 avgVel = Vector3.zero;
            foreach (Part p in _parts) avgVel += p.rb.velocity;
            avgVel /= _parts.Count;
            // Speed is 0 while pausing, so the goal asks it to hold still.
            Vector3 goalVel = _frameFwd * Speed;
            Vector3 pelvis = Pelvis.position;

            // With no ground within reach, the clamp below reads 3 m.
            float groundHere = GroundBelow(pelvis, pelvis.y - 3f);

            F(Vector3.Distance(goalVel, avgVel));      // ObsVelError
            V(inv * avgVel);                                 // ObsAvgVelOrient
            V(inv * goalVel);                                // ObsTargetOrient

            Q(Quaternion.FromToRotation(Torso.transform.forward, _frameFwd));   // TorsoFacing
            V(inv * Torso.transform.up);                     // TorsoOrient
            // The target is clamped to 30 m, then divided by 10, so each component stays within
            // ±3. A level point 50 m straight ahead reads (0, 0, 3).
            V(Vector3.ClampMagnitude(inv * (_target - pelvis), 30f) / 10f);   // ObsTargetPosition
            F(Mathf.Clamp(pelvis.y - groundHere, 0f, 3f));   // ObsGroundDist
            // Head height is taken as a share of 1.9 m and capped at 1.5.
            F(Mathf.Clamp((_head.position.y - groundHere) / StandHeight, 0f, 1.5f)); // ObsHeadHeight

            // per part: contact, linear and angular velocity, and for all but the pelvis
            // position relative to the pelvis, attitude and actuator strength
            for (int k = 0; k < _parts.Count; k++)
            {
                Part p = _parts[k];
                p.touching = Touching(p);

                F(p.touching ? 1f : 0f);
                V(inv * p.rb.velocity);
                V(inv * p.rb.angularVelocity);

                if (k != 0)
                {
                    V(inv * (p.rb.position - pelvis));
                    // This is the world rotation, not turned into the heading frame like the
                    // vectors around it.
                    Q(p.rb.rotation);
                    F(p.strength);
                }
            }

            // the ground ahead: three lines 0.3 m apart, twelve steps of 0.35 m,
            // each its height relative to the ground under the pelvis
            Vector3 right = _frame * Vector3.right;
            for (int line = -1; line <= 1; line++)
            {
                for (int step = 1; step <= ScanSteps; step++)
                {
                    // Sideways offsets are −0.3, 0 and 0.3 m, and the steps run from 0.35 to 4.2 m
                    // ahead.
                    Vector3 probe = pelvis + right * (line * 0.3f) + _frameFwd * (step * 0.35f);
                    // The ray is cast from 1.5 m above the ground under the pelvis for 5 m. A miss
                    // reads as a −3.5 m drop.
                    probe.y = groundHere + 1.5f;
                    float h = Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 5f,
                            WorldMask, QueryTriggerInteraction.Ignore) ? hit.point.y - groundHere : -3.5f;
                    F(Mathf.Clamp(h, -3.5f, 1.5f));
                }
            }

            // the clip's phase and which clip, after everything else
            if (_motion)
            {
                // Sine and cosine keep the phase continuous where it wraps from 1 to 0.
                F(Mathf.Sin(_phase * Mathf.PI * 2f));
                F(Mathf.Cos(_phase * Mathf.PI * 2f));
                F(_clip == 0 ? 1f : 0f);
                F(_clip == 1 ? 1f : 0f);
                F(_clip == 2 ? 1f : 0f);
            }
            if (i != _obs.Length)
                throw new Exception($"observation count is {i}, the brain wants {_obs.Length}");
        }

        /// <summary>true when anything in the world is within 2 cm of one of the part's colliders</summary>
        private bool Touching(Part p)
        {
            foreach (Collider c in p.colliders)
            {
                // Unity treats destroyed colliders as equal to null, so they are skipped.
                if (c == null) continue;
                // Bounds are world axis-aligned, so a tilted part tests a box larger than itself.
                Bounds b = c.bounds;
                if (Physics.CheckBox(b.center, b.extents + new Vector3(0.02f, 0.02f, 0.02f),
                        Quaternion.identity, WorldMask, QueryTriggerInteraction.Ignore)) return true;
            }
            return false;
        }

        // ---------------- action ----------------

        private void Act()
        {
            // targets; non-driven axes stay at zero (minimum == maximum == 0)
            int a = 0;
            foreach (Part p in _parts)
            {
                // The pelvis has no joint and takes no actions.
                if (p.joint == null) continue;
                // Example: thigh x (-100, 30) gives -35 at action 0 and -2.5 at action 0.5.
                float x = Pick(p.x, _act[a++]);
                float z = p.z.x == 0f && p.z.y == 0f ? 0f : Pick(p.z, _act[a++]);
                float y = p.y.x == 0f && p.y.y == 0f ? 0f : Pick(p.y, _act[a++]);

                // the joint takes each axis negated
                p.joint.targetRotation = Quaternion.Euler(-x, -y, -z);
            }

            foreach (Part p in _parts)
            {
                if (p.joint == null) continue;
                float s = Mathf.Clamp(_act[a++], -1f, 1f);
                // An action of -1 gives a zero torque ceiling and a limp joint. An action of 1
                // gives the part's full maxTorque.
                SetStrength(p, (s + 1f) * 0.5f);
            }
        }

        private static float Pick(Vector2 range, float action)
        {
            float t = (Mathf.Clamp(action, -1f, 1f) + 1f) * 0.5f;
            return Mathf.Lerp(range.x, range.y, t);
        }

        /// <summary>the strength scales the slerp drive's force ceiling</summary>
        private static void SetStrength(Part p, float s)
        {
            p.strength = s;
            // JointDrive is a struct, so the copy must be assigned back.
            JointDrive d = p.joint.slerpDrive;
            d.maximumForce = s * p.maxTorque;
            p.joint.slerpDrive = d;
        }
    }
}

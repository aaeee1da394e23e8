// Stand-in for UnityEngine's physics and line drawing. There is no simulation: nothing moves
// unless code moves it, and the world is a flat floor at height 0 on layer 0.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    }

    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// Velocity changes only through code. AddForceAtPosition ignores its position argument, so
        /// it never changes angularVelocity, unlike Unity, where a force applied off the centre of
        /// mass adds spin.
        /// </summary>
        public Vector3 velocity, angularVelocity, centerOfMass;
        public float mass = 1f, maxAngularVelocity;
        /// <summary>
        /// These start at 0 here, while Unity fills a new body's solver iterations from the
        /// project's physics defaults.
        /// </summary>
        public int solverIterations, solverVelocityIterations;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        // a force lasts one physics step
        public void AddForceAtPosition(Vector3 force, Vector3 position) => velocity += force / mass * Time.fixedDeltaTime;
    }

    public struct SoftJointLimit { public float limit; }
    public struct JointDrive { public float maximumForce; }

    public sealed class ConfigurableJoint : Component
    {
        public Quaternion targetRotation = Quaternion.identity;
        /// <summary>
        /// These are fields here, so a limit can be set in place. In Unity they are properties, and
        /// a limit must be copied, changed and assigned back.
        /// </summary>
        public SoftJointLimit lowAngularXLimit, highAngularXLimit, angularZLimit;
        /// <summary>
        /// Its maximumForce starts at 0 here, while a new Unity ConfigurableJoint's drives start at
        /// the largest float.
        /// </summary>
        public JointDrive slerpDrive;
    }

    public abstract class Collider : Component
    {
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t._parent)
                    if (t.GetComponent<Rigidbody>() is Rigidbody rb) return rb;
                return null;
            }
        }

        // the axis-aligned box around the shape where it stands
        public abstract Bounds bounds { get; }

        protected Bounds Around(Vector3 center, Vector3 half)
        {
            var r = transform.rotation;
            Vector3 ax = r * new Vector3(half.x, 0, 0), ay = r * new Vector3(0, half.y, 0), az = r * new Vector3(0, 0, half.z);
            var extents = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(transform.TransformPoint(center), extents * 2f);
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = new Vector3(1, 1, 1);
        public override Bounds bounds => Around(center, size * 0.5f);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), new Vector3(2, 2, 2) * radius);
    }

    // upright along its own y
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public override Bounds bounds
        {
            get
            {
                var b = Around(center, new Vector3(0, Math.Max(0, height * 0.5f - radius), 0));
                b.extents += new Vector3(radius, radius, radius);
                return b;
            }
        }
    }

    public static class Physics
    {
        private static bool Floor(int mask) => (mask & 1) != 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            SphereCast(origin, 0f, direction, out hit, maxDistance, layerMask, query);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, query);

        // only the floor can be hit, going down onto it from above
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            var d = direction.normalized;
            if (!Floor(layerMask) || d.y >= 0 || origin.y < radius) return false;
            float t = (origin.y - radius) / -d.y;
            if (t > maxDistance) return false;
            hit.distance = t;
            hit.point = origin + d * t - new Vector3(0, radius, 0);
            return true;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
            Floor(layerMask) && position.y - radius < 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction query) =>
            Floor(layerMask) && Math.Min(start.y, end.y) - radius < 0;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query)
        {
            float reach = 0;
            foreach (var axis in new[] { new Vector3(halfExtents.x, 0, 0), new Vector3(0, halfExtents.y, 0), new Vector3(0, 0, halfExtents.z) })
                reach += Math.Abs((orientation * axis).y);
            return Floor(layerMask) && center.y - reach < 0;
        }

        // the floor is the only thing to collide with
        public static void IgnoreCollision(Collider a, Collider b, bool ignore) { }
    }

    public sealed class LineRenderer : Component
    {
        private readonly List<Vector3> _points = new List<Vector3>();
        public float widthMultiplier = 1f;
        public int positionCount
        {
            get => _points.Count;
            set { while (_points.Count < value) _points.Add(Vector3.zero); _points.RemoveRange(value, _points.Count - value); }
        }
        public void SetPosition(int index, Vector3 position) => _points[index] = position;
        public Vector3 GetPosition(int index) => _points[index];
    }
}

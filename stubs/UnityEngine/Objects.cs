// Stand-in for UnityEngine's scene objects (Object, GameObject, Component, Transform): a plain
// list of live objects. A child does not follow its parent: every robot part is a body of its own.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name;
        internal bool _destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;

        // IL2CPP's cast
        public T TryCast<T>() where T : Object => this as T;

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject._live)
                if (go.activeInHierarchy)
                    foreach (var c in go._components) if (c is T t) found.Add(t);
            return found.ToArray();
        }

        // as in Unity, a destroyed object compares equal to null
        public static void Destroy(Object o)
        {
            // Destruction takes effect at once here, so the object reads as null on the very next
            // line. Unity waits until the end of the current frame.
            if (o is GameObject go)
            {
                go._destroyed = true;
                GameObject._live.Remove(go);
                foreach (var c in go._components) c._destroyed = true;
                foreach (var child in go.transform._children.ToArray()) Destroy(child.gameObject);
            }
            else if (o is Component c) { c._destroyed = true; c.gameObject._components.Remove(c); }
        }

        private static bool Gone(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> _live = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            _live.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in _components) if (c is T t) return t;
            return null;
        }

        public T[] GetComponents<T>() where T : Component
        {
            var found = new List<T>();
            foreach (var c in _components) if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : Component
        {
            if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            found.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform._children) Collect(child.gameObject, includeInactive, found);
        }

        public void SetActive(bool value) => _active = value;
        public bool activeInHierarchy => _active && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>
        /// Setting a component's name here stores a field that this getter never reads. In Unity,
        /// setting it renames the GameObject.
        /// </summary>
        public override string name => gameObject.name;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : Component => gameObject.GetComponents<T>();
    }

    public sealed class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform parent)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }
}

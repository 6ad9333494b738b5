// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, their
// components and transforms, and the scene that holds them. A stand-in: no rendering or physics
// runs; destroys take effect at the end of the frame, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Objects stay in a shared live set from construction until Die runs, either at once through
    /// DestroyImmediate or for every queued object when the game driver calls EndFrame. After that
    /// a destroyed object compares equal to null. Destroying a game object also destroys its
    /// children and components.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        static int lastId;
        static readonly HashSet<Object> live = new HashSet<Object>();
        static readonly List<Object> dying = new List<Object>();

        readonly int id = System.Threading.Interlocked.Increment(ref lastId);
        bool destroyed;
        string objectName = "";

        public Object() { lock (live) live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        internal bool IsDestroyed => destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object o) { if (!(o is null)) lock (live) dying.Add(o); }
        public static void DestroyImmediate(Object o) { if (!(o is null)) o.Die(); }

        /// <summary>Run by the game driver at the end of each frame.</summary>
        public static void EndFrame()
        {
            Object[] now;
            lock (live) { now = dying.ToArray(); dying.Clear(); }
            foreach (var o in now) o.Die();
        }

        internal virtual void Die()
        {
            if (destroyed) return;
            destroyed = true;
            lock (live) live.Remove(this);
        }

        /// <summary>Every live object of a type, assets included.</summary>
        internal static List<T> All<T>() where T : Object
        {
            lock (live) return live.OfType<T>().Where(o => !o.destroyed).OrderBy(o => o.id).ToList();
        }

        public static Il2CppReferenceArray<T> FindObjectsOfType<T>() where T : Object =>
            All<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled)
                                 : o is GameObject g && g.activeInHierarchy).ToArray();

        public override string ToString() => name;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        /// <summary>
        /// Unity accepts only layers 0 to 31 and logs an error for any other value, but this stub
        /// stores any value.
        /// </summary>
        public int layer { get; set; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !IsDestroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            // As in Unity, switching an object off stops the sounds on it and below it.
            if (!value) foreach (var source in GetComponentsInChildren<AudioSource>(true)) source.Stop();
            active = value;
        }

        void Attach(Component c) { c.gameObject = this; components.Add(c); c.Added(); }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform at, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !at.gameObject.activeInHierarchy) return;
            found.AddRange(at.gameObject.components.OfType<T>());
            foreach (var child in at.children.ToArray()) Collect(child, includeInactive, found);
        }

        /// <summary>
        /// Unity skips inactive game objects here by default, but this stub returns the first match
        /// on this object or any parent, whether active or not.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; !(t is null); t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Make(type);

        internal void Remove(Component c) => components.Remove(c);

        internal override void Die()
        {
            if (IsDestroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.Die();
            transform.SetParent(null, true);
            foreach (var c in components.ToArray()) c.DieWithObject();
            base.Die();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual void Added() { }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();

        internal void DieWithObject() => base.Die();

        internal override void Die()
        {
            // Unity does not destroy a Transform passed to Destroy either, but it logs an error,
            // while this stub returns silently.
            if (this is Transform) return;          // a transform goes with its object only
            gameObject.Remove(this);
            base.Die();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// Unity calls messages such as Awake, Start, Update and OnDestroy on a MonoBehaviour, but this
    /// stub calls none of them, so such methods run only when something calls them directly.
    /// </summary>
    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform up_;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => up_; set => SetParent(value, true); }
        public Transform root => up_ is null ? this : up_.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 at = position, scale = lossyScale;
            Quaternion turn = rotation;
            up_?.children.Remove(this);
            up_ = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = at;
            rotation = turn;
            var above = p is null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(Div(scale.x, above.x), Div(scale.y, above.y), Div(scale.z, above.z));
        }

        static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? 0f : a / b;

        public bool IsChildOf(Transform other)
        {
            for (var t = this; !(t is null); t = t.up_) if (ReferenceEquals(t, other)) return true;
            return false;
        }

        public Vector3 position
        {
            get => up_ is null ? localPosition : up_.TransformPoint(localPosition);
            set => localPosition = up_ is null ? value : up_.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => up_ is null ? localRotation : up_.rotation * localRotation;
            set => localRotation = up_ is null ? value : Quaternion.Inverse(up_.rotation) * value;
        }

        public Vector3 lossyScale => up_ is null ? localScale : Vector3.Scale(up_.lossyScale, localScale);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }
}

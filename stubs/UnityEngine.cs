// Stand-in for UnityEngine's core (objects, components, transforms, maths, time, frame loop):
// a plain scene in memory, written from the plugin's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps one in-memory scene of game objects, each with a list of components whose first entry
    /// is its transform. Object equality counts destroyed objects as null. Scene.Frame steps every
    /// coroutine once, sends Update by reflection to each enabled behaviour on an active object,
    /// then advances Time by a thirtieth of a second. Transforms hold world positions, and vectors,
    /// quaternions and bounds give the maths. Random starts from a fixed seed.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;
        public static implicit operator bool(Object o) => o != null;
        public override string ToString() => name;

        /// <summary>Every live component of type T on a game object in the scene.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            // The sort mode is ignored, so results come in scene-list order; Unity sorts by
            // instance ID when given InstanceID.
            var found = new List<T>();
            foreach (var go in Scene.Objects.ToList())
                if (!go.Destroyed && go.activeInHierarchy)
                    foreach (var c in go.Components)
                        if (c is T t && !c.Destroyed) found.Add(t);
            return found.ToArray();
        }

        /// <summary>
        /// Destruction here is immediate, whereas Unity's Destroy takes effect at the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.Destroyed) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.Children.ToList()) Destroy(child.gameObject);
                go.transform.SetParent(null, true);
                foreach (var c in go.Components) c.Destroyed = true;
                Scene.Objects.Remove(go);
            }
            else if (o is Component c)
            {
                c.gameObject.Components.Remove(c);
            }
            o.Destroyed = true;
        }

        public static void DontDestroyOnLoad(Object o) { if (o is GameObject go) go.KeepOnLoad = true; else if (o is Component c) c.gameObject.KeepOnLoad = true; }
    }

    public class ScriptableObject : Object { }

    /// <summary>The objects of the one scene, and the frame loop that runs their coroutines and Update.</summary>
    public static class Scene
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<(MonoBehaviour Owner, Stack<IEnumerator> Stack)> Routines = new List<(MonoBehaviour, Stack<IEnumerator>)>();

        /// <summary>
        /// The routine does not run until the next Frame; Unity's StartCoroutine runs it up to its
        /// first yield at once and returns a Coroutine.
        /// </summary>
        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            Routines.Add((owner, stack));
        }

        /// <summary>One frame: every coroutine steps once, then every behaviour's Update runs, then time moves on.</summary>
        public static void Frame()
        {
            // Coroutines step before Update here, whereas Unity resumes coroutines that yield null
            // after Update.
            foreach (var r in Routines.ToList())
            {
                // Routines stop only when their owner is destroyed; Unity also stops them when the
                // owner's game object is deactivated.
                if (r.Owner == null) { Routines.Remove(r); continue; }
                Step(r.Stack);
                if (r.Stack.Count == 0) Routines.Remove(r);
            }
            foreach (var mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                mb.Send("Update");
            Time.Advance();
        }

        /// <summary>Steps a routine until it yields something other than a nested routine.</summary>
        internal static void Step(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                // Any yielded value that is not an IEnumerator waits exactly one frame, including
                // ones that Unity would hold longer, such as WaitForSeconds.
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                return;
            }
        }

        /// <summary>Leaves a level: every object that is not kept across loads goes.</summary>
        public static void Unload()
        {
            foreach (var go in Objects.ToList())
                if (!go.KeepOnLoad && go.transform.parent == null) Object.Destroy(go);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeepOnLoad;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name) : this(name, true) { }

        /// <summary>A game object outside the scene (a prefab) when inScene is false.</summary>
        public GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            if (inScene) Scene.Objects.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: OnEnable and OnDisable are never sent, unlike in Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            Components.Add(c);
            // Awake runs even when the object is inactive; Unity delays it until the object is
            // first activated.
            if (c is MonoBehaviour mb) mb.Send("Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component[] GetComponents() => Components.ToArray();

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, whereas Unity's GetComponentInParent skips them
            // unless includeInactive is given.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeSelf) return;
            into.AddRange(go.Components.OfType<T>());
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, into);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine) => Scene.Start(this, routine);

        internal void Send(string message)
        {
            if (!enabled) return;
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity] {GetType().Name}.{message}: {e.InnerException}"); }
                return;
            }
        }
    }

    public sealed class Transform : Component
    {
        private Vector3 _position;
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// Setting rotation neither turns children nor moves them around this transform, unlike
        /// Unity.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>World position; moving a transform carries its children along.</summary>
        public Vector3 position
        {
            get => _position;
            set
            {
                var delta = value - _position;
                _position = value;
                foreach (var c in Children) c.position = c.position + delta;
            }
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                for (var p = parent; p != null; p = p.parent) s = Vector3.Scale(s, p.localScale);
                return s;
            }
        }

        /// <summary>
        /// Scale is ignored in both directions, whereas Unity's versions apply lossyScale.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }

        /// <summary>
        /// worldPositionStays is ignored, so world position always stays; Unity with false keeps
        /// the local position instead.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>Rotation by Euler angles in degrees, applied z, then x, then y.</summary>
        public static Quaternion Euler(float ex, float ey, float ez)
        {
            Quaternion Axis(float deg, float ax, float ay, float az)
            {
                var h = deg * Mathf.Deg2Rad * 0.5f;
                var s = MathF.Sin(h);
                return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(h));
            }
            return Axis(ey, 0, 1, 0) * Axis(ex, 1, 0, 0) * Axis(ez, 0, 0, 1);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }

        public Vector3 eulerAngles
        {
            get
            {
                float sx = 2f * (w * x - y * z);
                float ex = MathF.Abs(sx) >= 1f ? MathF.CopySign(90f, sx) : MathF.Asin(sx) * Mathf.Rad2Deg;
                float ey = MathF.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y)) * Mathf.Rad2Deg;
                float ez = MathF.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z)) * Mathf.Rad2Deg;
                return new Vector3((ex + 360f) % 360f, (ey + 360f) % 360f, (ez + 360f) % 360f);
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Bounds b)
        {
            var lo = Vector3.Min(min, b.min);
            var hi = Vector3.Max(max, b.max);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }

        public bool Intersects(Bounds b) =>
            min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        public static float Abs(float f) => MathF.Abs(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
        public static float Round(float f) => MathF.Round(f, MidpointRounding.ToEven);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] values) => values.Max();
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
    }

    /// <summary>Time moves on only with the frame loop: one frame is a thirtieth of a second.</summary>
    public static class Time
    {
        public const float FrameSeconds = 1f / 30f;
        public static float time { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        internal static void Advance() { time += FrameSeconds; realtimeSinceStartup += FrameSeconds; }
    }

    public static class Random
    {
        /// <summary>
        /// Seed 1 gives the same sequence every run until InitState, unlike Unity's varying seed.
        /// </summary>
        private static System.Random _rng = new System.Random(1);
        public static void InitState(int seed) => _rng = new System.Random(seed);
        /// <summary>An int in [min, max), as Unity's int overload gives.</summary>
        public static int Range(int min, int max) => max <= min ? min : _rng.Next(min, max);
        /// <summary>
        /// Both the float Range and value exclude max here, whereas Unity's float Range and value
        /// can return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);
        public static float value => (float)_rng.NextDouble();
    }
}

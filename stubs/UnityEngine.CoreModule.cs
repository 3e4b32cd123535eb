// Stand-in for the Unity engine's core module (UnityEngine, UnityEngine.Rendering): plain types with the members the plugin calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        readonly int id = ++nextId;
        internal bool destroyed;
        string objName = "";
        public Object() { Live.Add(this); }
        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        internal virtual void OnDestroyed() { }
        /// <summary>
        /// Destruction takes effect at once in this stub, children and components included. Unity
        /// destroys the object only after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) { if (!Dead(obj)) { obj.destroyed = true; Live.Remove(obj); obj.OnDestroyed(); } }
        /// <summary>
        /// Does nothing in this stub; Unity moves the object into a scene that survives scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object =>
            Live.OfType<T>().Where(o => inactive == FindObjectsInactive.Include || (o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy)).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go != null) go.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        internal override void OnDestroyed() { go?.comps.Remove(this); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine { }

    // Honoured by AddComponent: the required component is added first when missing.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public readonly Type type; public RequireComponent(Type type) { this.type = type; } }

    public enum Space { World, Self }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine to completion at once (nested IEnumerators included); yielded waits are skipped.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                var e = stack.Peek();
                if (!e.MoveNext()) { stack.Pop(); continue; }
                if (e.Current is IEnumerator inner) stack.Push(inner);
            }
            return new Coroutine();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        bool active = true;
        public GameObject(string name) { this.name = name; Attach(new Transform()); }
        public Transform transform => (Transform)comps[0];
        public int layer { get; set; }
        /// <summary>
        /// This stub accepts any string as a tag; Unity throws a UnityException for a tag that is
        /// not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// SetActive only flips a flag in this stub. Unity also sends OnEnable or OnDisable to the
        /// object's components.
        /// </summary>
        public void SetActive(bool value) => active = value;

        Component Attach(Component c) { c.go = this; comps.Add(c); return c; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!comps.Any(r.type.IsInstanceOfType)) AddComponent(r.type);
            var c = Attach((Component)Activator.CreateInstance(type, true));
            // Only Awake is called, and at once, even on an inactive object. Unity waits to call
            // Awake until the object is active and follows it with OnEnable and later Start, which
            // this stub never calls.
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                var awake = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake == null) continue;
                try { awake.Invoke(c, null); } catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                break;
            }
            return c;
        }
        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        IEnumerable<GameObject> Tree(bool inactive)
        {
            if (!inactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in transform.children.ToArray()) foreach (var g in ch.gameObject.Tree(inactive)) yield return g;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.comps.OfType<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        internal override void OnDestroyed()
        {
            foreach (var ch in transform.children.ToArray()) Destroy(ch.gameObject);
            // Components are only marked destroyed in this stub, with no OnDisable or OnDestroy.
            // Unity sends OnDestroy to the behaviours it destroys.
            foreach (var c in comps.ToArray()) { c.destroyed = true; Live.Remove(c); }
            transform.SetParent(null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform par;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => par;
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            par?.children.Remove(this);
            par = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(ps.x == 0 ? 0 : scale.x / ps.x, ps.y == 0 ? 0 : scale.y / ps.y, ps.z == 0 ? 0 : scale.z / ps.z);
        }
        public Vector3 position
        {
            get => par == null ? localPosition : par.TransformPoint(localPosition);
            set => localPosition = par == null ? value : par.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => par == null ? localRotation : par.rotation * localRotation;
            set => localRotation = par == null ? value : Quaternion.Inverse(par.rotation) * value;
        }
        public Vector3 lossyScale => par == null ? localScale : Vector3.Scale(par.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return par == null ? v : par.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (par != null) p = par.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(localScale.x == 0 ? 0 : v.x / localScale.x, localScale.y == 0 ? 0 : v.y / localScale.y, localScale.z == 0 ? 0 : v.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }
        public void Rotate(float x, float y, float z, Space space = Space.Self)
        {
            var q = Quaternion.Euler(x, y, z);
            if (space == Space.Self) localRotation = localRotation * q; else rotation = q * rotation;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 up => new Vector2(0, 1);
        public static Vector2 down => new Vector2(0, -1);
        public static Vector2 right => new Vector2(1, 0);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector2 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector2 MoveTowards(Vector2 cur, Vector2 target, float maxDelta)
        {
            var d = target - cur; var m = d.magnitude;
            return m <= maxDelta || m == 0 ? target : cur + d / m * maxDelta;
        }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override bool Equals(object o) => o is Vector2 v && x == v.x && y == v.y;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2;
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 MoveTowards(Vector3 cur, Vector3 target, float maxDelta)
        {
            var d = target - cur; var m = d.magnitude;
            return m <= maxDelta || m == 0 ? target : cur + d / m * maxDelta;
        }
        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new Vector4(0, 0, 0, 0);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2}, {w:F2})";
    }

    public struct Vector3Int
    {
        public int x, y, z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public override bool Equals(object o) => o is Vector3Int v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => x ^ y << 8 ^ z << 16;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2 * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
        public static Quaternion Inverse(Quaternion q) { var n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w; return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var a = axis.normalized; var h = angle * Mathf.Deg2Rad * 0.5f; var s = (float)Math.Sin(h);
            return new Quaternion(a.x * s, a.y * s, a.z * s, (float)Math.Cos(h));
        }
        // Unity order: rotate about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude == 0) return identity;
            var r = Vector3.Cross(up, f);
            if (r.sqrMagnitude < 1e-12f) r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.right, f);
            r = r.normalized; var u = Vector3.Cross(f, r);
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z, tr = m00 + m11 + m22;
            Quaternion q;
            if (tr > 0) { var s = (float)Math.Sqrt(tr + 1) * 2; q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s); }
            else if (m00 > m11 && m00 > m22) { var s = (float)Math.Sqrt(1 + m00 - m11 - m22) * 2; q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            else if (m11 > m22) { var s = (float)Math.Sqrt(1 + m11 - m00 - m22) * 2; q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s); }
            else { var s = (float)Math.Sqrt(1 + m22 - m00 - m11) * 2; q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s); }
            return q;
        }
    }

    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var m = new Matrix4x4();
            Vector3 x = q * new Vector3(s.x, 0, 0), y = q * new Vector3(0, s.y, 0), z = q * new Vector3(0, 0, s.z);
            m.m00 = x.x; m.m10 = x.y; m.m20 = x.z; m.m01 = y.x; m.m11 = y.y; m.m21 = y.z; m.m02 = z.x; m.m12 = z.y; m.m22 = z.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z; m.m33 = 1;
            return m;
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator -(Color a, Color b) => new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator *(Color a, float d) => new Color(a.r * d, a.g * d, a.b * d, a.a * d);
        public static Color operator *(float d, Color a) => a * d;
        public static Color operator /(Color a, float d) => new Color(a.r / d, a.g / d, a.b / d, a.a / d);
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() << 2 ^ b.GetHashCode() >> 2 ^ a.GetHashCode() >> 1;
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Log(float f) => (float)Math.Log(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        static float Sign(float f) => f >= 0 ? 1 : -1;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1 - t); }
        public static float MoveTowards(float cur, float target, float maxDelta) => Math.Abs(target - cur) <= maxDelta ? target : cur + Sign(target - cur) * maxDelta;
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0, length);
        static float DeltaAngle(float cur, float target) { var d = Repeat(target - cur, 360); return d > 180 ? d - 360 : d; }
        public static float MoveTowardsAngle(float cur, float target, float maxDelta)
        {
            var d = DeltaAngle(cur, target);
            if (-maxDelta < d && d < maxDelta) return target;
            return MoveTowards(cur, cur + d, maxDelta);
        }
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);

        // Gradient noise (improved Perlin) on a fixed permutation, mapped to 0..1.
        static readonly int[] perm = MakePerm();
        static int[] MakePerm()
        {
            var p = Enumerable.Range(0, 256).ToArray(); var rng = new System.Random(1337);
            for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); (p[i], p[j]) = (p[j], p[i]); }
            return p.Concat(p).ToArray();
        }
        static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
        static float Grad(int h, float x, float y) { switch (h & 7) { case 0: return x + y; case 1: return -x + y; case 2: return x - y; case 3: return -x - y; case 4: return x; case 5: return -x; case 6: return y; default: return -y; } }
        /// <summary>
        /// Noise values here differ from Unity's at the same point, and the clamp keeps them within
        /// 0..1. Unity's noise can stray slightly outside that range.
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = FloorToInt(x) & 255, yi = FloorToInt(y) & 255;
            float xf = x - Floor(x), yf = y - Floor(y), u = Fade(xf), v = Fade(yf);
            int aa = perm[perm[xi] + yi], ab = perm[perm[xi] + yi + 1], ba = perm[perm[xi + 1] + yi], bb = perm[perm[xi + 1] + yi + 1];
            var n = LerpUnclamped(LerpUnclamped(Grad(aa, xf, yf), Grad(ba, xf - 1, yf), u), LerpUnclamped(Grad(ab, xf, yf - 1), Grad(bb, xf - 1, yf - 1), u), v);
            return Clamp01(n * 0.5f + 0.5f);
        }
    }

    public static class Time
    {
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime, fixedDeltaTime = 0.02f;
        public static int frameCount;
        // Host frame loop: advances the clocks by one frame of dt seconds.
        public static void Advance(float dt) { deltaTime = unscaledDeltaTime = dt; time += dt; unscaledTime += dt; frameCount++; }
    }

    public static class Random
    {
        // xorshift128 seeded by InitState.
        static uint s0, s1, s2, s3;
        static Random() => InitState(Environment.TickCount);
        public static void InitState(int seed)
        {
            uint s = (uint)seed;
            s0 = s; s1 = s0 * 1812433253u + 1; s2 = s1 * 1812433253u + 1; s3 = s2 * 1812433253u + 1;
            if ((s0 | s1 | s2 | s3) == 0) s3 = 1;
        }
        static uint Next()
        {
            uint t = s0 ^ (s0 << 11); s0 = s1; s1 = s2; s2 = s3;
            return s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
        }
        public static float value => (Next() & 0xFFFFFF) / 16777215f;
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));
        public static Vector2 insideUnitCircle { get { var a = value * 2 * Mathf.PI; var r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size { get => extents * 2; set => extents = value * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        public void Expand(float amount) => extents += Vector3.one * (amount * 0.5f);
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public bool Contains(Vector3 p) { Vector3 a = min, b = max; return p.x >= a.x && p.y >= a.y && p.z >= a.z && p.x <= b.x && p.y <= b.y && p.z <= b.z; }
        public float SqrDistance(Vector3 p) => (Vector3.Max(Vector3.Min(p, max), min) - p).sqrMagnitude;
        public static bool operator ==(Bounds a, Bounds b) => a.center == b.center && a.extents == b.extents;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);
        public override bool Equals(object o) => o is Bounds b && center.Equals(b.center) && extents.Equals(b.extents);
        public override int GetHashCode() => center.GetHashCode() ^ extents.GetHashCode() << 2;
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        // Keys made with Keyframe(time, value) have flat tangents: a smoothstep between neighbours, held at the ends.
        public float Evaluate(float t)
        {
            if (keys == null || keys.Length == 0) return 0;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return Mathf.SmoothStep(keys[i - 1].value, keys[i].value, (t - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
            return keys[keys.Length - 1].value;
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }

    public enum TextureFormat { Alpha8 = 1, ARGB32 = 5, RGB24 = 3, RGBA32 = 4, RGBAHalf = 17, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color[] px;
        public TextureFormat format { get; }
        public bool mipChain { get; }
        public bool isReadable { get; private set; } = true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.width = width; this.height = height; format = textureFormat; this.mipChain = mipChain;
            px = new Color[width * height];
        }
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return white;
            }
        }
        void Readable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable."); }
        public void SetPixels(Color[] colors) { Readable(); if (colors.Length != px.Length) throw new ArgumentException("Array size must be at least width*height"); colors.CopyTo(px, 0); }
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public Color GetPixel(int x, int y)
        {
            Readable();
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            return px[y * width + x];
        }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Nothing is uploaded in this stub; only makeNoLongerReadable has an effect, as it also
        /// does in Unity.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { Readable(); if (makeNoLongerReadable) isReadable = false; }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<int, float> globalFloats = new Dictionary<int, float>();
        static readonly Dictionary<int, Vector4> globalVectors = new Dictionary<int, Vector4>();
        readonly List<(string name, Rendering.ShaderPropertyType type)> props = new List<(string, Rendering.ShaderPropertyType)>();
        // Host: makes a shader of that name (Shader.Find then returns it); properties are declared with Declare.
        public Shader(string name) { this.name = name; shaders[name] = this; }
        public Shader Declare(string property, Rendering.ShaderPropertyType type) { props.Add((property, type)); return this; }
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// An unknown name gives a new, empty shader in this stub, unlike Unity, which returns
        /// null.
        /// </summary>
        public static Shader Find(string name) => shaders.TryGetValue(name, out var s) && s != null ? s : new Shader(name);
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
        public int GetPropertyCount() => props.Count;
        public string GetPropertyName(int i) => props[i].name;
        public Rendering.ShaderPropertyType GetPropertyType(int i) => props[i].type;
        internal bool Declares(int id) => props.Any(p => PropertyToID(p.name) == id);
        public static void SetGlobalFloat(string n, float v) => SetGlobalFloat(PropertyToID(n), v);
        public static void SetGlobalFloat(int id, float v) => globalFloats[id] = v;
        public static float GetGlobalFloat(string n) => GetGlobalFloat(PropertyToID(n));
        public static float GetGlobalFloat(int id) => globalFloats.TryGetValue(id, out var v) ? v : 0;
        public static void SetGlobalVector(string n, Vector4 v) => SetGlobalVector(PropertyToID(n), v);
        public static void SetGlobalVector(int id, Vector4 v) => globalVectors[id] = v;
        public static Vector4 GetGlobalVector(string n) => GetGlobalVector(PropertyToID(n));
        public static Vector4 GetGlobalVector(int id) => globalVectors.TryGetValue(id, out var v) ? v : Vector4.zero;
        public static void SetGlobalColor(string n, Color c) => SetGlobalVector(n, c);
        public static void SetGlobalColor(int id, Color c) => SetGlobalVector(id, c);
        public static Color GetGlobalColor(string n) => GetGlobalVector(n);
        public static Color GetGlobalColor(int id) => GetGlobalVector(id);
    }

    public class Material : Object
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        readonly Dictionary<int, Vector2> offsets = new Dictionary<int, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        int queue = -1;
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            floats = new Dictionary<int, float>(source.floats); vectors = new Dictionary<int, Vector4>(source.vectors);
            textures = new Dictionary<int, Texture>(source.textures); offsets = new Dictionary<int, Vector2>(source.offsets);
            keywords = new HashSet<string>(source.keywords); tags = new Dictionary<string, string>(source.tags);
        }
        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; set => queue = value; }
        static int Id(string n) => Shader.PropertyToID(n);
        public bool HasProperty(string n) => HasProperty(Id(n));
        /// <summary>
        /// Also true for any value set on the material, whether the shader declares it or not.
        /// Unity checks only the material's shader.
        /// </summary>
        public bool HasProperty(int id) => floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id) || (shader != null && shader.Declares(id));
        public void SetFloat(string n, float v) => SetFloat(Id(n), v);
        public void SetFloat(int id, float v) => floats[id] = v;
        public float GetFloat(string n) => GetFloat(Id(n));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0;
        public void SetInt(string n, int v) => SetFloat(n, v);
        public void SetInt(int id, int v) => SetFloat(id, v);
        public void SetVector(string n, Vector4 v) => SetVector(Id(n), v);
        public void SetVector(int id, Vector4 v) => vectors[id] = v;
        public Vector4 GetVector(string n) => GetVector(Id(n));
        public Vector4 GetVector(int id) => vectors.TryGetValue(id, out var v) ? v : Vector4.zero;
        public void SetColor(string n, Color c) => SetVector(n, c);
        public void SetColor(int id, Color c) => SetVector(id, c);
        public Color GetColor(string n) => GetVector(n);
        public Color GetColor(int id) => GetVector(id);
        public void SetTexture(string n, Texture t) => SetTexture(Id(n), t);
        public void SetTexture(int id, Texture t) => textures[id] = t;
        public Texture GetTexture(string n) => GetTexture(Id(n));
        public Texture GetTexture(int id) => textures.TryGetValue(id, out var t) ? t : null;
        public void SetTextureOffset(string n, Vector2 o) => offsets[Id(n)] = o;
        public Vector2 GetTextureOffset(string n) => offsets.TryGetValue(Id(n), out var o) ? o : Vector2.zero;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) { if (string.IsNullOrEmpty(value)) tags.Remove(tag); else tags[tag] = value; }
        /// <summary>
        /// Only tags set with SetOverrideTag are seen here, and searchFallbacks is ignored. Unity
        /// also reads tags from the shader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tags.TryGetValue(tag, out var v) ? v : defaultValue;
    }

    public sealed class MaterialPropertyBlock { }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] pos = new Vector3[0], nrm;
        Color[] col;
        readonly Vector2[][] uvs = new Vector2[8][];   // uv channels keep x and y
        int[] idx = new int[0];
        readonly List<Rendering.SubMeshDescriptor> subs = new List<Rendering.SubMeshDescriptor> { new Rendering.SubMeshDescriptor(0, 0) };
        Rendering.VertexAttributeDescriptor[] layout;
        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public int vertexCount => pos.Length;
        public void MarkDynamic() { }
        public void Clear()
        {
            pos = new Vector3[0]; nrm = null; col = null; idx = new int[0];
            for (int i = 0; i < uvs.Length; i++) uvs[i] = null;
            subs.Clear(); subs.Add(new Rendering.SubMeshDescriptor(0, 0)); bounds = default;
        }

        static T[] Fit<T>(T[] a, int n) { if (a != null && a.Length != n) Array.Resize(ref a, n); return a; }
        public Vector3[] vertices
        {
            get => (Vector3[])pos.Clone();
            set { pos = (Vector3[])value.Clone(); int n = pos.Length; nrm = Fit(nrm, n); col = Fit(col, n); for (int i = 0; i < uvs.Length; i++) uvs[i] = Fit(uvs[i], n); }
        }
        public Vector3[] normals { get => nrm == null ? new Vector3[0] : (Vector3[])nrm.Clone(); set => nrm = (Vector3[])value.Clone(); }
        public Color[] colors { get => col == null ? new Color[0] : (Color[])col.Clone(); set => col = (Color[])value.Clone(); }
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => col = value.Select(c => (Color)c).ToArray(); }
        public Vector2[] uv { get => Uv(0); set => SetUVs(0, value); }
        Vector2[] Uv(int ch) => uvs[ch] == null ? new Vector2[0] : (Vector2[])uvs[ch].Clone();
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(pos); }
        public void SetUVs(int ch, IList<Vector2> v) => uvs[ch] = v.ToArray();
        public void GetUVs(int ch, List<Vector2> v) { v.Clear(); v.AddRange(Uv(ch)); }
        public void SetColors(List<Color32> c) => colors32 = c.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void GetColors(List<Color32> c) { c.Clear(); c.AddRange(colors32); }
        public void GetColors(List<Color> c) { c.Clear(); c.AddRange(colors); }

        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count > value) subs.RemoveAt(subs.Count - 1); while (subs.Count < value) subs.Add(new Rendering.SubMeshDescriptor(idx.Length, 0)); }
        }
        public MeshTopology GetTopology(int sub) => subs[sub].topology;
        public uint GetIndexCount(int sub) => (uint)subs[sub].indexCount;
        public int[] GetIndices(int sub) { var d = subs[sub]; return idx.Skip(d.indexStart).Take(d.indexCount).Select(i => i + d.baseVertex).ToArray(); }
        public int[] GetTriangles(int sub) => subs[sub].topology == MeshTopology.Triangles ? GetIndices(sub) : new int[0];
        public int[] triangles
        {
            get => Enumerable.Range(0, subs.Count).SelectMany(GetTriangles).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }
        public void SetTriangles(IList<int> tris, int sub, bool calculateBounds = true) => SetIndices(tris, MeshTopology.Triangles, sub, calculateBounds);
        // Rebuilds the index buffer from every sub-mesh's indices, with this one replaced.
        public void SetIndices(IList<int> indices, MeshTopology topology, int sub, bool calculateBounds = true)
        {
            if (sub < 0 || sub >= subs.Count) throw new ArgumentOutOfRangeException(nameof(sub));
            if (indices.Any(i => i < 0 || i >= pos.Length)) throw new ArgumentException("Mesh indices reference vertices out of bounds.");
            var parts = Enumerable.Range(0, subs.Count).Select(k => k == sub ? indices.ToArray() : GetIndices(k)).ToList();
            var topo = subs.Select(d => d.topology).ToList(); topo[sub] = topology;
            idx = parts.SelectMany(p => p).ToArray();
            for (int k = 0, start = 0; k < parts.Count; start += parts[k].Length, k++) subs[k] = SubBounds(new Rendering.SubMeshDescriptor(start, parts[k].Length, topo[k]));
            if (calculateBounds) RecalculateBounds();
        }

        Bounds Box(IEnumerable<Vector3> ps)
        {
            var b = new Bounds(); bool first = true;
            foreach (var p in ps) { if (first) { b = new Bounds(p, Vector3.zero); first = false; } else b.Encapsulate(p); }
            return b;
        }
        Rendering.SubMeshDescriptor SubBounds(Rendering.SubMeshDescriptor d)
        {
            var used = idx.Skip(d.indexStart).Take(d.indexCount).Select(i => i + d.baseVertex).ToArray();
            d.firstVertex = used.Length > 0 ? used.Min() : 0;
            d.vertexCount = used.Length > 0 ? used.Max() - d.firstVertex + 1 : 0;
            d.bounds = Box(used.Select(i => pos[i]));
            return d;
        }
        public void RecalculateBounds() { bounds = Box(pos); for (int k = 0; k < subs.Count; k++) subs[k] = SubBounds(subs[k]); }
        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[pos.Length];
            for (int k = 0; k < subs.Count; k++)
            {
                var t = GetTriangles(k);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(pos[t[i + 1]] - pos[t[i]], pos[t[i + 2]] - pos[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            nrm = n.Select(v => v.normalized).ToArray();
        }

        // Raw buffer access: the vertex layout decides which attributes exist and how buffer bytes map onto them.
        public void SetVertexBufferParams(int vertexCount, params Rendering.VertexAttributeDescriptor[] attributes)
        {
            layout = attributes.OrderBy(a => a.attribute).ToArray();
            bool Has(Rendering.VertexAttribute a) => layout.Any(l => l.attribute == a);
            pos = new Vector3[vertexCount];
            nrm = Has(Rendering.VertexAttribute.Normal) ? new Vector3[vertexCount] : null;
            col = Has(Rendering.VertexAttribute.Color) ? new Color[vertexCount] : null;
            for (int i = 0; i < uvs.Length; i++) uvs[i] = Has(Rendering.VertexAttribute.TexCoord0 + i) ? new Vector2[vertexCount] : null;
        }
        /// <summary>
        /// Only Float32 and UNorm8 vertex formats are read; any other throws NotSupportedException
        /// in this stub, while Unity accepts the other formats. Tangent data is read but not
        /// stored.
        /// </summary>
        static int Size(Rendering.VertexAttributeFormat f) => f == Rendering.VertexAttributeFormat.Float32 ? 4 : f == Rendering.VertexAttributeFormat.UNorm8 ? 1
            : throw new NotSupportedException("Vertex format " + f);
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, Rendering.MeshUpdateFlags flags = 0) where T : struct
        {
            var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            var attrs = layout.Where(a => a.stream == stream).ToArray();
            int stride = attrs.Sum(a => Size(a.format) * a.dimension);
            var c = new float[4];
            for (int v = 0; v < count; v++)
            {
                int o = v * stride, at = meshBufferStart + v;
                foreach (var a in attrs)
                {
                    c[0] = c[1] = c[2] = 0; c[3] = 1;
                    for (int d = 0; d < a.dimension; d++, o += Size(a.format))
                        c[d] = a.format == Rendering.VertexAttributeFormat.Float32 ? System.Runtime.InteropServices.MemoryMarshal.Read<float>(bytes.Slice(o)) : bytes[o] / 255f;
                    if (a.attribute == Rendering.VertexAttribute.Position) pos[at] = new Vector3(c[0], c[1], c[2]);
                    else if (a.attribute == Rendering.VertexAttribute.Normal) nrm[at] = new Vector3(c[0], c[1], c[2]);
                    else if (a.attribute == Rendering.VertexAttribute.Color) col[at] = new Color(c[0], c[1], c[2], c[3]);
                    else if (a.attribute >= Rendering.VertexAttribute.TexCoord0) uvs[a.attribute - Rendering.VertexAttribute.TexCoord0][at] = new Vector2(c[0], c[1]);
                }
            }
        }
        public void SetIndexBufferParams(int indexCount, Rendering.IndexFormat format) { idx = new int[indexCount]; indexFormat = format; }
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, Rendering.MeshUpdateFlags flags = 0) where T : struct
        {
            for (int i = 0; i < count; i++) idx[meshBufferStart + i] = Convert.ToInt32(data[dataStart + i]);
        }
        public void SetSubMesh(int index, Rendering.SubMeshDescriptor desc, Rendering.MeshUpdateFlags flags = 0)
        {
            subs[index] = (flags & Rendering.MeshUpdateFlags.DontRecalculateBounds) != 0 ? desc : SubBounds(desc);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(mats); }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool forceRenderingOff { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        // The first live, enabled camera tagged MainCamera, as Unity finds it.
        public static Camera main => Live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.gameObject.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public float aspect { get; set; } = 16f / 9f;
        public int cullingMask { get; set; } = -1;
        public int pixelHeight { get; set; } = 1080;
    }

    public enum LightType { Spot, Directional, Point, Area }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1;
        public Color color { get; set; } = Color.white;
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300;
        public static Rendering.SphericalHarmonicsL2 ambientProbe { get; set; }
    }

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public class Rigidbody : Component
    {
        /// <summary>
        /// The velocity is only stored in this stub and never moves the transform, unlike Unity's
        /// physics step.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public float mass { get; set; } = 1;
        public bool isKinematic { get; set; }
        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        // Applied straight to the velocity over one physics step.
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += f / mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: linearVelocity += f * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += f / mass; break;
                default: linearVelocity += f; break;
            }
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
    }

    public static class Physics
    {
        // There are no colliders in the stand-in: nothing is ever hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) { hit = default; return false; }
    }

    public static class Graphics
    {
        /// <summary>
        /// Draws nothing in this stub; Unity renders the mesh for the current frame.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties,
            Rendering.ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, Rendering.LightProbeUsage lightProbeUsage) { }
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        static readonly string[] table = names.Concat(Enumerable.Repeat("", 32 - names.Length)).ToArray();
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? table[layer] : "";
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Every format counts as supported in this stub; Unity answers for the actual graphics
        /// device.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class Terrain : Behaviour
    {
        public Material materialTemplate { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension, stream;
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex, firstVertex, vertexCount;
        public MeshTopology topology;
        public Bounds bounds;
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = firstVertex = vertexCount = 0; bounds = default; }
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        // The engine stand-in never renders, so no camera ever begins rendering.
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering { add { } remove { } }
    }

    // Order-2 real spherical harmonics, nine coefficients per colour channel (Unity's order).
    public struct SphericalHarmonicsL2
    {
        float[] c;
        public float this[int rgb, int coefficient]
        {
            get => c == null ? 0 : c[rgb * 9 + coefficient];
            set { c = c == null ? new float[27] : (float[])c.Clone(); c[rgb * 9 + coefficient] = value; }   // copy on write keeps value semantics
        }
        public void Evaluate(Vector3[] directions, Color[] results)
        {
            for (int i = 0; i < directions.Length; i++)
            {
                var d = directions[i].normalized; float x = d.x, y = d.y, z = d.z;
                float[] b = { 0.282095f, 0.488603f * y, 0.488603f * z, 0.488603f * x, 1.092548f * x * y, 1.092548f * y * z, 0.315392f * (3 * z * z - 1), 1.092548f * x * z, 0.546274f * (x * x - y * y) };
                var rgb = new float[3];
                for (int ch = 0; ch < 3; ch++) for (int k = 0; k < 9; k++) rgb[ch] += this[ch, k] * b[k];
                results[i] = new Color(rgb[0], rgb[1], rgb[2], 1);
            }
        }
    }
}

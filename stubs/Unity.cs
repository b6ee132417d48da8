// Stand-in of the Unity engine: a plain object model (objects, components, transforms,
// vector maths, time, input, a sphere-and-capsule physics query, immediate-mode GUI that
// records what it draws). Only the members that src/ calls; no renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Escape = 27, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RenderTextureFormat { ARGB32 }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public float sqrMagnitude => x * x + y * y;
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 left => new Vector3(-1, 0, 0);
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 MoveTowards(Vector3 a, Vector3 b, float d) { var v = b - a; float m = v.magnitude; return m <= d || m == 0 ? b : a + v / m * d; }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n) { float s = Dot(n, n); return s < 1e-12f ? v : v - n * (Dot(v, n) / s); }
        public static Vector3 Project(Vector3 v, Vector3 n) { float s = Dot(n, n); return s < 1e-12f ? zero : n * (Dot(v, n) / s); }
        public static float Angle(Vector3 a, Vector3 b) { float d = MathF.Sqrt(a.sqrMagnitude * b.sqrMagnitude); return d < 1e-15f ? 0 : MathF.Acos(Math.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg; }
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
        public string ToString(string format) => $"({x.ToString(format)}, {y.ToString(format)}, {z.ToString(format)})";
    }

    public struct Vector4 { public float x, y, z, w; public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; } }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Euler(float ex, float ey, float ez)
        {
            // Unity order: Z, then X, then Y.
            return AngleAxis(ey, Vector3.up) * AngleAxis(ex, Vector3.right) * AngleAxis(ez, Vector3.forward);
        }
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized; float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        /// <summary>
        /// The up argument is ignored and roll is always zero, unlike Unity, which turns the result
        /// so its up leans toward the given up.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            forward = forward.normalized;
            if (forward.sqrMagnitude < 1e-6f) return identity;
            float yaw = MathF.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            float pitch = -MathF.Asin(Math.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            return Euler(pitch, yaw, 0);
        }
        public Quaternion normalized { get { float m = MathF.Sqrt(x * x + y * y + z * z + w * w); return m < 1e-6f ? identity : new Quaternion(x / m, y / m, z / m, w / m); } }
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        /// <summary>
        /// This blends the four components linearly and normalizes, without flipping to the shorter
        /// arc, unlike Unity, which interpolates along the sphere by the shortest path.
        /// </summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) { t = Mathf.Clamp01(t); return new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t).normalized; }
        public Vector3 eulerAngles
        {
            get
            {
                var f = this * Vector3.forward;
                float yaw = MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg, pitch = -MathF.Asin(Math.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg;
                // These angles are rebuilt from the forward direction alone, so z is always 0 and
                // roll is lost, unlike Unity, which returns all three angles.
                return new Vector3((pitch + 360) % 360, (yaw + 360) % 360, 0);
            }
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }

    /// <summary>An affine matrix kept as three column vectors and a translation.</summary>
    public struct Matrix4x4
    {
        public Vector3 X, Y, Z, T;
        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);
        public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s) => new Matrix4x4 { X = r * Vector3.right * s.x, Y = r * Vector3.up * s.y, Z = r * Vector3.forward * s.z, T = t };
        public Vector3 MultiplyVector(Vector3 v) => X * v.x + Y * v.y + Z * v.z;
        public Vector3 MultiplyPoint3x4(Vector3 p) => T + MultiplyVector(p);
        public Vector3 MultiplyPoint(Vector3 p) => MultiplyPoint3x4(p);
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { X = a.MultiplyVector(b.X), Y = a.MultiplyVector(b.Y), Z = a.MultiplyVector(b.Z), T = a.MultiplyPoint3x4(b.T) };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color red => new Color(1, 0, 0, 1);
        public static Color green => new Color(0, 1, 0, 1);
        public static Color yellow => new Color(1, 0.92f, 0.016f, 1);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1);
    }
    public struct Color32 { public byte r, g, b, a; public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; } public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); public static implicit operator Color32(Color c) => new Color32((byte)Math.Round(Math.Clamp(c.r, 0, 1) * 255), (byte)Math.Round(Math.Clamp(c.g, 0, 1) * 255), (byte)Math.Round(Math.Clamp(c.b, 0, 1) * 255), (byte)Math.Round(Math.Clamp(c.a, 0, 1) * 255)); }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; }
        public Rect(Vector2 p, Vector2 s) : this(p.x, p.y, s.x, s.y) { }
        public float xMin => x; public float yMin => y; public float xMax => x + width; public float yMax => y + height;
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public Vector2 size { get => new Vector2(width, height); set { width = value.x; height = value.y; } }
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Bounds b) { var lo = Vector3.Min(min, b.min); var hi = Vector3.Max(max, b.max); center = (lo + hi) * 0.5f; size = hi - lo; }
        public void Encapsulate(Vector3 p) => Encapsulate(new Bounds(p, Vector3.zero));
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI, Epsilon = float.Epsilon;
        public static float Abs(float v) => Math.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static float Min(float a, float b) => Math.Min(a, b);
        /// <summary>
        /// An empty array throws here through LINQ, as it does in Max below, unlike Unity, which
        /// returns 0.
        /// </summary>
        public static float Min(params float[] v) => v.Min();
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Max(params float[] v) => v.Max();
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float v) => a == b ? 0 : Clamp01((v - a) / (b - a));
        public static float LerpAngle(float a, float b, float t) { float d = DeltaAngle(a, b); return a + d * Clamp01(t); }
        /// <summary>
        /// A half turn gives -180 here, where Unity gives 180: for b - a = 180 the sum is 720 % 360
        /// = 0, minus 180.
        /// </summary>
        public static float DeltaAngle(float a, float b) { float d = ((b - a) % 360 + 540) % 360 - 180; return d; }
        public static float MoveTowards(float a, float b, float d) => Math.Abs(b - a) <= d ? b : a + Math.Sign(b - a) * d;
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Cos(float v) => MathF.Cos(v);
        public static float Atan(float v) => MathF.Atan(v);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Pow(float a, float b) => MathF.Pow(a, b);
        public static float Exp(float v) => MathF.Exp(v);
        public static float Sign(float v) => v >= 0 ? 1 : -1;
        public static float Round(float v) => MathF.Round(v);
        public static float Floor(float v) => MathF.Floor(v);
        public static float Ceil(float v) => MathF.Ceiling(v);
        public static int RoundToInt(float v) => (int)MathF.Round(v);
        public static int FloorToInt(float v) => (int)MathF.Floor(v);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
        /// <summary>
        /// Near zero the tolerance is a fixed 1e-6, unlike Unity, whose floor is eight times
        /// float.Epsilon, so 0 and 1e-7 count as equal here but not in Unity.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        /// <summary>
        /// Each call moves a fixed share of the gap and zeroes vel, unlike Unity, which runs a
        /// damped spring and carries vel between calls; with deltaTime 0.02 and time 0.1 it covers
        /// a fifth of the gap.
        /// </summary>
        public static float SmoothDamp(float cur, float target, ref float vel, float time) { float t = Clamp01(Time.deltaTime / Math.Max(time, 1e-4f)); vel = 0; return Lerp(cur, target, t); }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed makes each run draw the same sequence, unlike Unity, which seeds
        /// differently per run; NextDouble also never yields 1, which Unity's value and float Range
        /// can.
        /// </summary>
        public static System.Random Source = new System.Random(12345);
        public static float value => (float)Source.NextDouble();
        public static float Range(float lo, float hi) => lo + (hi - lo) * value;
        public static int Range(int lo, int hi) => hi <= lo ? lo : Source.Next(lo, hi);
        public static Vector2 insideUnitCircle { get { float a = Range(0f, 2 * MathF.PI), r = MathF.Sqrt(value); return new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r); } }
    }

    /// <summary>Host clock; the host loop advances it.</summary>
    public static class Time
    {
        /// <summary>
        /// timeScale is only stored: HostLoop.Frame advances time and deltaTime by the full dt,
        /// unlike Unity, which scales them.
        /// </summary>
        public static float time, unscaledTime, deltaTime = 0.02f, fixedDeltaTime = 0.02f, timeScale = 1f;
        public static int frameCount;
    }

    /// <summary>Keys held and pressed this frame, set by the host program.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        public static Vector3 mousePosition;
        public static bool GetKey(KeyCode k) => Held.Contains(k) || Down.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        /// <summary>
        /// Key releases, mouse buttons and axes always read as false or 0 here, unlike Unity, which
        /// reports the device state.
        /// </summary>
        public static bool GetKeyUp(KeyCode k) => false;
        public static bool GetMouseButton(int b) => false;
        public static bool GetMouseButtonDown(int b) => false;
        public static float GetAxis(string n) => 0;
        /// <summary>Named game buttons ("Use", "Jump", ...) held or pressed this frame, set by the host.</summary>
        public static readonly HashSet<string> ButtonsHeld = new HashSet<string>(), ButtonsDown = new HashSet<string>();
        public static bool GetButtonDown(string n) => ButtonsDown.Contains(n);
        public static bool GetButton(string n) => ButtonsHeld.Contains(n) || ButtonsDown.Contains(n);
    }

    public static class Cursor { public static CursorLockMode lockState; public static bool visible; }
    /// <summary>
    /// The size is fixed here, unlike Unity, which reports the actual window or display.
    /// </summary>
    public static class Screen { public static int width = 1920, height = 1080; }
    public static class Application { public static bool isBatchMode = true; public static string version = "host"; public static bool isEditor => false; }
    /// <summary>Reports a graphics device, so the art path runs; Null gives a headless machine.</summary>
    public static class SystemInfo { public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.OpenGLCore; }
    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.WriteLine("Error: " + m);
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "piece_nonsolid", "viewblock", "WaterVolume", "smoke", "weapon", "blocker", "pathblocker" };
        public static int NameToLayer(string n) => Array.IndexOf(Names, n);
        public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    // ---------------- object model ----------------

    public class Object
    {
        private static int nextId = 1;
        private readonly int id = nextId++;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction happens at once here, unlike Unity, which finishes the current frame first;
        /// the delayed overload ignores its delay.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.Kill(); }
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void Kill() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, position, rotation);
        public static T[] FindObjectsOfType<T>() where T : Object => GameObject.All.Where(g => g.activeInHierarchy && !g.IsTemplateTree).SelectMany(g => g.components.OfType<T>()).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        private static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            switch (original)
            {
                case GameObject g: return GameObject.CloneTree(g, parent, position, rotation);
                // With two components of the same type this returns the copy of the first, unlike
                // Unity, which returns the copy of c itself.
                case Component c: return GameObject.CloneTree(c.gameObject, parent, position, rotation).GetComponent(c.GetType());
                default:
                    // This is a shallow copy, so reference fields stay shared with the original,
                    // unlike Unity, which copies serialized data into a fresh instance.
                    var copy = (Object)original.MemberwiseClone();
                    typeof(Object).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, nextId++);
                    copy.name = original.name + "(Clone)";
                    return copy;
            }
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public new string name { get => go?.name; set { if (go != null) go.name = value; } }
        /// <summary>
        /// This tag is kept apart from the GameObject's tag, unlike Unity, where a component's tag
        /// is its GameObject's tag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => go.TryGetComponent(out c);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inactive) => go.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inactive) => go.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        internal override void Kill()
        {
            if (destroyed) return;
            // No OnDisable runs before OnDestroy here, unlike Unity, which calls it for an enabled
            // behaviour on an active object.
            if (this is MonoBehaviour mb) mb.CallMessage("OnDestroy");
            base.Kill();
            go?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { public float Seconds; public WaitForSeconds(float s) { Seconds = s; } }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForFixedUpdate : YieldInstruction { }
    public class Coroutine : YieldInstruction { internal IEnumerator Routine; internal float WaitUntil; internal MonoBehaviour Owner; internal bool Done; }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        internal bool started, awoken;
        internal Dictionary<string, (float at, float repeat)> invokes = new Dictionary<string, (float, float)>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { Routine = routine, Owner = this, WaitUntil = -1 };
            Routines.Add(c);
            HostLoop.Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) c.Done = true; }
        public void StopAllCoroutines() { foreach (var c in Routines) if (c.Owner == this) c.Done = true; }
        /// <summary>
        /// A second Invoke of the same method replaces the pending one, unlike Unity, which queues
        /// both.
        /// </summary>
        public void Invoke(string method, float delay) => invokes[method] = (Time.time + delay, -1);
        public void InvokeRepeating(string method, float delay, float rate) => invokes[method] = (Time.time + delay, rate);
        public void CancelInvoke(string method) => invokes.Remove(method);
        public void CancelInvoke() => invokes.Clear();
        public bool IsInvoking(string method) => invokes.ContainsKey(method);

        internal bool CallMessage(string message)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return true; }
            }
            return false;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        /// <summary>A transform's children go with it (this stand-in keeps an added RectTransform beside the object's transform).</summary>
        internal override void Kill() { foreach (var ch in children.ToList()) ch.gameObject.Kill(); base.Kill(); }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => new Matrix4x4 { X = TransformVector(Vector3.right), Y = TransformVector(Vector3.up), Z = TransformVector(Vector3.forward), T = position };
        public Matrix4x4 worldToLocalMatrix => new Matrix4x4 { X = InverseTransformVector(Vector3.right), Y = InverseTransformVector(Vector3.up), Z = InverseTransformVector(Vector3.forward), T = InverseTransformPoint(Vector3.zero) };
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformPoint(Vector3 p) => Div(Quaternion.Inverse(rotation) * (p - position), lossyScale);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => Div(Quaternion.Inverse(rotation) * v, lossyScale);
        private static Vector3 Div(Vector3 a, Vector3 s) => new Vector3(s.x == 0 ? 0 : a.x / s.x, s.y == 0 ? 0 : a.y / s.y, s.z == 0 ? 0 : a.z / s.z);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 p) { var d = p - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d); }
        public void Rotate(Vector3 axis, float angle) => rotation = rotation * Quaternion.AngleAxis(angle, axis);
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public GameObject gameObject => this;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            All.Add(this);
            foreach (var t in types) AddComponent(t);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);
        /// <summary>A prefab template (not in the world): Awake is deferred to its instances.</summary>
        public bool IsTemplate;
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) WakeTree();
        }
        internal void WakeTree()
        {
            foreach (var mb in GetComponentsInChildren<MonoBehaviour>(false).ToList()) Wake(mb);
        }
        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.awoken || !mb.gameObject.activeInHierarchy || mb.gameObject.IsTemplateTree) return;
            mb.awoken = true;
            mb.CallMessage("Awake");
            if (mb.enabled) mb.CallMessage("OnEnable");
        }
        internal bool IsTemplateTree => IsTemplate || (transform.parentT != null && transform.parentT.gameObject.IsTemplateTree);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.go = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour mb) Wake(mb);
            return c;
        }
        public T GetComponent<T>() { foreach (var c in components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool inactive) => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public void GetComponentsInChildren<T>(List<T> into) { into.Clear(); into.AddRange(GetComponentsInChildren<T>(false)); }
        public T[] GetComponentsInChildren<T>(bool inactive)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!inactive && !g.activeSelf) return;
                list.AddRange(g.components.Where(c => !c.destroyed).OfType<T>());
                foreach (var ch in g.transform.children.ToList()) Walk(ch.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parentT) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            // Cylinder, Plane and Quad all get a box here, unlike Unity, which gives Cylinder a
            // capsule and Plane and Quad mesh colliders; the mesh here has no vertices.
            if (type == PrimitiveType.Capsule) g.AddComponent<CapsuleCollider>(); else if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>(); else g.AddComponent<BoxCollider>();
            return g;
        }
        /// <summary>
        /// Only the whole name matches here, unlike Unity, which also reads a path with slashes.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        internal override void Kill()
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToList()) ch.gameObject.Kill();
            foreach (var c in components.ToList()) c.Kill();
            destroyed = true;
            transform.parentT?.children.Remove(transform);
            All.Remove(this);
        }

        internal static GameObject CloneTree(GameObject src, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(src, map);
            copy.name = src.name + "(Clone)";
            copy.IsTemplate = false;
            foreach (var pair in map.ToList()) if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            copy.WakeTree();
            return copy;
        }
        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, active = src.active, IsTemplate = src.IsTemplate };
            map[src] = g;
            map[src.transform] = g.transform;
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                // The memberwise copy keeps the source's private values, such as counters and
                // flags, unlike Unity, which builds a fresh instance and copies only serialized
                // fields.
                var n = (Component)typeof(Object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, null);
                typeof(Object).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(n, NextId());
                n.go = g;
                // Remap below gives the copy its own timers and other private collections.
                if (n is MonoBehaviour mb) { mb.awoken = false; mb.started = false; }
                g.components.Add(n);
                map[c] = n;
            }
            foreach (var ch in src.transform.children)
            {
                var cg = CopyTree(ch.gameObject, map);
                cg.transform.SetParent(g.transform, false);
            }
            return g;
        }
        private static int NextId() { var f = typeof(Object).GetField("nextId", BindingFlags.NonPublic | BindingFlags.Static); int v = (int)f.GetValue(null); f.SetValue(null, v + 1); return v; }
        private static void Remap(Component c, Dictionary<object, object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                    var v = f.GetValue(c);
                    if (v is Object && map.TryGetValue(v, out var n)) f.SetValue(c, n);
                    else if (v is Object[] items && items.Any(i => i is not null && map.ContainsKey(i)))
                    {
                        var own = (Object[])items.Clone();
                        for (int i = 0; i < own.Length; i++) if (own[i] is not null && map.TryGetValue(own[i], out var m)) own[i] = (Object)m;
                        f.SetValue(c, own);
                    }
                    else if (v is ICloneableState cs) f.SetValue(c, cs.CloneState());
                    // As Instantiate does: a public (serialized) collection is copied, a private one starts empty.
                    else if (Collection(v) && !f.IsInitOnly)
                        f.SetValue(c, f.IsPublic ? Activator.CreateInstance(v.GetType(), v) : Activator.CreateInstance(v.GetType()));
                    else if (f.IsPublic && Serialized(v)) f.SetValue(c, Copy(v));
                }
        }

        private static bool Collection(object v) => v is System.Collections.ICollection && v is not Array && v.GetType().IsGenericType;
        /// <summary>A serializable class that is not an engine object, such as ItemDrop.ItemData: a public field of it is copied with the instance.</summary>
        private static bool Serialized(object v) => v != null && v is not Object && v is not string && v is not Array && v is not Delegate
            && !Collection(v) && !v.GetType().IsValueType && v.GetType().IsSerializable;
        private static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>The copy of a serializable class, with its public serializable classes and collections, nested ones included, copied too.</summary>
        private static object Copy(object v)
        {
            var copy = memberwise.Invoke(v, null);
            foreach (var f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var inner = f.GetValue(copy);
                if (Collection(inner)) f.SetValue(copy, Activator.CreateInstance(inner.GetType(), inner));
                else if (Serialized(inner)) f.SetValue(copy, Copy(inner));
            }
            return copy;
        }
    }

    /// <summary>Stand-in detail: a field value that each instance must own (lists, inventories).</summary>
    public interface ICloneableState { object CloneState(); }

    // ---------------- rendering-side placeholders (no renderer) ----------------

    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }
    public class Shader : Object { public static Shader Find(string n) => new Shader { name = n }; public bool isSupported => true; }
    public class RectTransform : Transform { public Vector2 sizeDelta { get; set; } public Vector2 anchoredPosition { get; set; } public Vector2 anchorMin { get; set; } public Vector2 anchorMax { get; set; } public Vector2 pivot { get; set; } }
    public class Canvas : Behaviour { public static Material GetDefaultCanvasMaterial() => new Material(Shader.Find("UI/Default")); }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter { public string name; public AnimatorControllerParameterType type; }
    public class Texture : Object { public int width { get; protected set; } public int height { get; protected set; } public FilterMode filterMode { get; set; } public TextureWrapMode wrapMode { get; set; } }
    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public Texture2D(int w, int h, TextureFormat f, bool mip) : this(w, h) { }
        public Texture2D(int w, int h, TextureFormat f, bool mip, bool linear) : this(w, h) { }
        public void SetPixels32(Color32[] c) => pixels = Array.ConvertAll(c, p => (Color)p);
        /// <summary>
        /// Each read makes a new texture whose pixels are all transparent black, unlike Unity's
        /// shared white texture.
        /// </summary>
        public static Texture2D whiteTexture => new Texture2D(4, 4);
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixels(Color[] c) => pixels = c;
        /// <summary>
        /// This returns the texture's own array, so writing into it changes the texture; Unity
        /// returns a copy.
        /// </summary>
        public Color[] GetPixels() => pixels;
        public void Apply() { }
        public void Apply(bool mip, bool readOnly) { }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    }
    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int w, int h, int depth) { width = w; height = h; }
        public RenderTexture(int w, int h, int depth, RenderTextureFormat f) : this(w, h, depth) { }
        public bool Create() { created = true; return true; }
        private bool created; public bool IsCreated() => created;
        public void Release() { }
    }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The geometry is always the unit square, whatever the rect, unlike Unity, whose sprite
        /// geometry follows its rect and pivot.
        /// </summary>
        public Vector2[] vertices => new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        public Vector2[] uv => vertices;
        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 3, 0 };
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new Sprite { texture = t, rect = r, name = t?.name };
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu) => Create(t, r, pivot);
    }
    public class Material : Object
    {
        private readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }
        public Material(Shader s) { shader = s; }
        public Material(Material m) { shader = m.shader; color = m.color; mainTexture = m.mainTexture; foreach (var p in m.props) props[p.Key] = p.Value; }
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetColor(string n, Color c) => props[n] = c;
        public void SetFloat(string n, float f) => props[n] = f;
        /// <summary>
        /// This is always true, unlike Unity, which checks the shader.
        /// </summary>
        public bool HasProperty(string n) => true;
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
        public void SetTextureOffset(string n, Vector2 v) => props[n + "_ST_offset"] = v;
        public void SetTextureScale(string n, Vector2 v) => props[n + "_ST_scale"] = v;
        public bool SetPass(int p) => true;
    }
    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        /// <summary>
        /// Setting vertices or triangles leaves bounds as they were until RecalculateBounds; Unity
        /// recalculates them when triangles are assigned.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }
        /// <summary>
        /// Normals stay as set here, unlike Unity, which computes them from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// The getter gives the shared material itself, unlike Unity, which gives this renderer its
        /// own copy on first read.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        /// <summary>
        /// Only the first material is kept, unlike Unity, which keeps every slot.
        /// </summary>
        public Material[] sharedMaterials { get => sharedMaterial == null ? new Material[0] : new[] { sharedMaterial }; set => sharedMaterial = value != null && value.Length > 0 ? value[0] : null; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public virtual Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var local = mf?.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                return new Bounds(transform.TransformPoint(local.center), Vector3.Scale(local.size, transform.lossyScale));
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } public Transform[] bones { get; set; } = new Transform[0]; public Transform rootBone { get; set; } }
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public class Camera : Behaviour
    {
        public static Camera main;
        public float fieldOfView { get; set; } = 65;
        public RenderTexture targetTexture { get; set; }
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public void Render() { }
    }
    public class Light : Behaviour { }
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1;
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        /// <summary>
        /// A trigger stays true once set, unlike Unity, which clears it when a transition uses it.
        /// </summary>
        public void SetTrigger(string n) => values[n] = true;
        public void SetTrigger(int id) => values[id.ToString()] = true;
        public void SetBool(string n, bool v) => values[n] = v;
        public void SetBool(int id, bool v) => values[id.ToString()] = v;
        public bool GetBool(string n) => values.TryGetValue(n, out var v) && v is bool b && b;
        public bool GetBool(int id) => GetBool(id.ToString());
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetFloat(int id, float v) => values[id.ToString()] = v;
        public float GetFloat(string n) => values.TryGetValue(n, out var v) && v is float f ? f : 0;
        /// <summary>
        /// string.GetHashCode can vary between runs on .NET Core, unlike Unity's stable hash;
        /// values set by id are stored under the id's digits, so reading them by name finds
        /// nothing.
        /// </summary>
        public static int StringToHash(string n) => n.GetHashCode();
    }
    public class RuntimeAnimatorController : Object { }
    public class AudioSource : Behaviour { }

    // ---------------- physics (sphere and capsule queries over colliders) ----------------

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        /// <summary>
        /// Force mode adds f times dt without dividing by mass, so it acts like Acceleration,
        /// unlike Unity; velocity and gravity never move the body here.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) => velocity += mode == ForceMode.VelocityChange || mode == ForceMode.Impulse ? f / (mode == ForceMode.Impulse ? mass : 1) : f * Time.fixedDeltaTime;
        public void WakeUp() { }
    }
    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public abstract float Reach { get; }
        /// <summary>The collider's middle in the world: its transform moved by its own center.</summary>
        public virtual Vector3 Middle => transform.position;
        /// <summary>
        /// Bounds are a cube of side 2·Reach around Middle, and ClosestPoint below uses a sphere of
        /// radius Reach, unlike Unity, which uses the collider's real shape.
        /// </summary>
        public Bounds bounds => new Bounds(Middle, Vector3.one * Reach * 2);
        public Vector3 ClosestPoint(Vector3 p) { var d = p - Middle; return d.magnitude <= Reach ? p : Middle + d.normalized * Reach; }
    }
    public class CapsuleCollider : Collider { public Vector3 center { get; set; } public override Vector3 Middle => transform.TransformPoint(center); public float radius { get; set; } = 0.5f; public float height { get; set; } = 2; public int direction { get; set; } = 1; public override float Reach => Math.Max(radius, height / 2) * Math.Max(transform.lossyScale.x, transform.lossyScale.y); }
    public class SphereCollider : Collider { public Vector3 center { get; set; } public override Vector3 Middle => transform.TransformPoint(center); public float radius { get; set; } = 0.5f; public override float Reach => radius * transform.lossyScale.x; }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; public override Vector3 Middle => transform.TransformPoint(center); public override float Reach => Vector3.Scale(size, transform.lossyScale).magnitude / 2;
        /// <summary>Where a ray from o along unit d first enters the box, in its own space; null if it misses within max.</summary>
        public float? Entry(Vector3 o, Vector3 d, float max)
        {
            Vector3 a = transform.InverseTransformPoint(o) - center, v = transform.InverseTransformVector(d * max);
            float near = 0, far = 1;
            for (int i = 0; i < 3; i++)
            {
                float from = i == 0 ? a.x : i == 1 ? a.y : a.z, step = i == 0 ? v.x : i == 1 ? v.y : v.z, half = (i == 0 ? size.x : i == 1 ? size.y : size.z) / 2;
                if (Math.Abs(step) < 1e-8f) { if (Math.Abs(from) > half) return null; continue; }
                float t1 = (-half - from) / step, t2 = (half - from) / step;
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return null;
            }
            return near * max;
        }
    }
    /// <summary>
    /// Reach is fixed at 1 whatever the mesh, unlike Unity, which uses the mesh's shape.
    /// </summary>
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } public override float Reach => 1; }
    /// <summary>The flat ground's collider: hits on the ground plane report it; shape queries treat the plane separately.</summary>
    public class TerrainCollider : Collider
    {
        public override float Reach => 0;
        private static TerrainCollider ground;
        internal static TerrainCollider Ground => ground ? ground : ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") }.AddComponent<TerrainCollider>();
    }

    public struct RaycastHit
    {
        public Vector3 point, normal; public float distance; public Collider collider;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }
    public struct ContactPoint { public Vector3 point, normal; public Collider otherCollider, thisCollider; }
    public class Collision
    {
        public Collider collider; public ContactPoint[] contacts = new ContactPoint[0];
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int i) => contacts[i];
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        /// <summary>Ground height of the host world (flat plane).</summary>
        public static float GroundY = 0;
        /// <summary>
        /// The default mask of -1 also takes in the Ignore Raycast layer, unlike Unity, whose
        /// default query layers leave it out.
        /// </summary>
        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            GameObject.All.Where(g => g.activeInHierarchy && !g.IsTemplateTree && (mask & (1 << g.layer)) != 0).SelectMany(g => g.GetComponents<Collider>()).Where(c => c.enabled && c is not TerrainCollider && (q != QueryTriggerInteraction.Ignore || !c.isTrigger)).ToList();
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] results, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            // Each collider counts as a sphere of radius Reach about Middle; a unit box has Reach
            // √3/2 ≈ 0.87, so a query can touch it beyond its faces, unlike Unity's exact shapes.
            foreach (var c in Colliders(mask, q)) { if (n >= results.Length) break; if ((c.Middle - p).magnitude <= r + c.Reach) results[n++] = c; }
            return n;
        }
        /// <summary>
        /// At most 1024 colliders are returned, unlike Unity, which has no such cap.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { var a = new Collider[1024]; int n = OverlapSphereNonAlloc(p, r, a, mask, q); return a.Take(n).ToArray(); }
        private static float SegmentDistance(Vector3 a, Vector3 b, Vector3 p) { var ab = b - a; float t = ab.sqrMagnitude < 1e-8f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude); return (a + ab * t - p).magnitude; }
        public static int OverlapCapsuleNonAlloc(Vector3 a, Vector3 b, float r, Collider[] results, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Colliders(mask, q)) { if (n >= results.Length) break; if (SegmentDistance(a, b, c.Middle) <= r + c.Reach) results[n++] = c; }
            return n;
        }
        public static bool CheckCapsule(Vector3 a, Vector3 b, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (Math.Min(a.y, b.y) - r < GroundY && (mask & (1 << LayerMask.NameToLayer("terrain"))) != 0) return true;
            return OverlapCapsuleNonAlloc(a, b, r, new Collider[1], mask, q) > 0;
        }
        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float max, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>(); d = d.normalized;
            foreach (var c in Colliders(mask, q))
            {
                if (c is BoxCollider box)
                {
                    // The hit normal is the reversed ray direction, unlike Unity, which gives the
                    // face normal; a ray starting inside the box hits at distance 0, where Unity
                    // ignores that box.
                    if (box.Entry(o, d, max) is float at) hits.Add(new RaycastHit { collider = c, distance = at, point = o + d * at, normal = -d });
                    continue;
                }
                var rel = c.Middle - o; float t = Vector3.Dot(rel, d);
                if (t < 0 || t > max) continue;
                float miss = (rel - d * t).magnitude; if (miss > c.Reach) continue;
                // A ray that starts inside the sphere hits at distance 0, unlike Unity, which
                // ignores colliders a ray starts inside.
                float back = MathF.Sqrt(Math.Max(0, c.Reach * c.Reach - miss * miss)); float dist = Math.Max(0, t - back);
                hits.Add(new RaycastHit { collider = c, distance = dist, point = o + d * dist, normal = (o + d * dist - c.Middle).normalized });
            }
            if (d.y < -1e-4f && (mask & (1 << LayerMask.NameToLayer("terrain"))) != 0)
            {
                float t = (o.y - GroundY) / -d.y;
                if (t >= 0 && t <= max) hits.Add(new RaycastHit { collider = TerrainCollider.Ground, distance = t, point = o + d * t, normal = Vector3.up });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(o, d, max, mask, q); hit = all.FirstOrDefault(); return all.Length > 0;
        }
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max, int mask) => Raycast(o, d, out hit, max, mask, QueryTriggerInteraction.UseGlobal);
        public static int RaycastNonAlloc(Vector3 o, Vector3 d, RaycastHit[] results, float max, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(o, d, max, mask, q); int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
        }
        public static bool Linecast(Vector3 a, Vector3 b, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(a, b - a, (b - a).magnitude, mask, q).Length > 0;
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, out hit, (b - a).magnitude, mask, q);
    }

    // ---------------- immediate-mode GUI: records what is drawn so the host can print it ----------------

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Any style name gives a blank style, unlike Unity, which looks the name up in the current
        /// skin.
        /// </summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle();
        public TextClipping clipping;
        public TextAnchor alignment; public FontStyle fontStyle; public int fontSize; public bool wordWrap, richText;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset();
        /// <summary>
        /// Only these five settings are copied, leaving normal, padding, margin and clipping at
        /// defaults, unlike Unity, which copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other) { if (other != null) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; } }
    }
    public enum TextClipping { Overflow, Clip }
    public class GUIStyleState { public Color textColor; public Texture2D background; }
    public class RectOffset { public int left, right, top, bottom; public RectOffset() { } public RectOffset(int l, int r, int t, int b) { left = l; right = r; top = t; bottom = b; } }
    public class GUISkin { public GUIStyle label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle(), window = new GUIStyle(), textField = new GUIStyle(), toggle = new GUIStyle(); public GUIStyle horizontalSlider = new GUIStyle(), horizontalSliderThumb = new GUIStyle(); }
    public class GUIContent { public string text, tooltip; public GUIContent(string t) { text = t; } public GUIContent(string t, string tip) { text = t; tooltip = tip; } }
    public enum EventType { Repaint, Layout, KeyDown, MouseDown, Used }
    public class Event { public static Event current = new Event(); public EventType type = EventType.Repaint; public KeyCode keyCode; public void Use() { type = EventType.Used; } }

    public static class GUI
    {
        /// <summary>Lines drawn during the current OnGUI pass; the host prints them.</summary>
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>Button labels that the host program "clicks" during the next OnGUI pass.</summary>
        public static readonly HashSet<string> Clicks = new HashSet<string>();
        public static readonly Dictionary<string, string> Typed = new Dictionary<string, string>();
        public static Color color = Color.white, backgroundColor = Color.white;
        public static bool enabled = true, changed;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();
        public delegate void WindowFunction(int id);
        public static void Label(Rect r, string text) => Drawn.Add(text);
        public static void Label(Rect r, string text, GUIStyle s) => Drawn.Add(text);
        public static void Label(Rect r, Texture t) { }
        public static void Label(Rect r, GUIContent c) => Drawn.Add(c.text);
        public static void Box(Rect r, string text) { if (!string.IsNullOrEmpty(text)) Drawn.Add(text); }
        public static void Box(Rect r, string text, GUIStyle s) => Box(r, text);
        public static bool Button(Rect r, string text) { Drawn.Add("[" + text + "]"); return enabled && Clicks.Remove(text); }
        public static bool Button(Rect r, string text, GUIStyle s) => Button(r, text);
        public static bool Toggle(Rect r, bool value, string text, GUIStyle s) => Toggle(r, value, text);
        public static bool Button(Rect r, GUIContent c) => Button(r, c.text);
        public static bool Toggle(Rect r, bool value, string text) { Drawn.Add((value ? "[x] " : "[ ] ") + text); return enabled && Clicks.Remove(text) ? !value : value; }
        public static string TextField(Rect r, string text) => TextField(r, text, 256);
        /// <summary>Text fields are numbered in drawing order within a pass; the host types into one by its number.</summary>
        public static string TextField(Rect r, string text, int max)
        {
            string number = (Fields++).ToString(); Drawn.Add("<" + text + "> #" + number);
            if (!enabled || !Typed.Remove(number, out var typed)) return text;
            changed = true; return typed;
        }
        internal static int Fields;
        public static string TextField(Rect r, string text, GUIStyle s) => TextField(r, text);
        /// <summary>
        /// v comes back unchanged, unlike Unity, which lets the user drag the slider.
        /// </summary>
        public static float HorizontalSlider(Rect r, float v, float lo, float hi) { Drawn.Add($"<{v:0.###} in {lo:0.###}..{hi:0.###}>"); return v; }
        public static int SelectionGrid(Rect r, int selected, string[] texts, int columns)
        {
            for (int i = 0; i < texts.Length; i++) { Drawn.Add((i == selected ? "(*) " : "( ) ") + texts[i]); if (enabled && Clicks.Remove(texts[i])) selected = i; }
            return selected;
        }
        /// <summary>
        /// f runs once, straight away, and r comes back unchanged, so windows never move, unlike
        /// Unity, where dragging changes the returned rect.
        /// </summary>
        public static Rect Window(int id, Rect r, WindowFunction f, string title) { Drawn.Add("== " + title + " =="); f(id); return r; }
        public static void DragWindow() { }
        public static void DragWindow(Rect r) { }
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alpha) { }
        public static void FocusControl(string n) { }
        public static void SetNextControlName(string n) { }
    }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] o) => GUI.Drawn.Add(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Drawn.Add(text);
        public static bool Button(string text, params GUILayoutOption[] o) => GUI.Button(default, text);
    }
    public class GUILayoutOption { }
    public static class GUIUtility { public static int hotControl; public static int keyboardControl; }
    public static class GL
    {
        public const int TRIANGLES = 4, QUADS = 7, LINES = 1;
        public static void PushMatrix() { } public static void PopMatrix() { } public static void LoadOrtho() { }
        public static void Begin(int mode) { } public static void End() { }
        public static void Color(Color c) { } public static void TexCoord(Vector3 v) { } public static void TexCoord2(float x, float y) { }
        public static void Vertex(Vector3 v) { } public static void Vertex3(float x, float y, float z) { }
        public static void Clear(bool depth, bool color, Color c) { }
    }
}

namespace UnityEngine
{
    /// <summary>The frame loop of the stand-in engine: Start, Update, FixedUpdate, LateUpdate, Invoke, coroutines, OnGUI.</summary>
    public static class HostLoop
    {
        internal static void Step(Coroutine c)
        {
            // Only a destroyed owner ends a coroutine here, unlike Unity, which also stops it when
            // the owner's GameObject is deactivated.
            if (c.Done || c.Owner == null || !c.Owner) { c.Done = true; return; }
            if (c.WaitUntil > Time.time) return;
            if (!c.Routine.MoveNext()) { c.Done = true; return; }
            // WaitForEndOfFrame, WaitForFixedUpdate and a nested Coroutine all wait just one frame
            // here, unlike Unity, which waits for the frame end, the physics step or the nested
            // routine's end.
            c.WaitUntil = c.Routine.Current is WaitForSeconds w ? Time.time + w.Seconds : Time.time + 1e-4f;
        }
        private static List<MonoBehaviour> Live() => GameObject.All.Where(g => g.activeInHierarchy && !g.IsTemplateTree).SelectMany(g => g.GetComponents<MonoBehaviour>()).Where(m => m && m.enabled && m.awoken).ToList();
        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            // Each frame runs exactly one FixedUpdate, with fixedDeltaTime set to dt, unlike
            // Unity, which runs FixedUpdate zero or more times at its own fixed step.
            Time.deltaTime = dt; Time.fixedDeltaTime = dt;
            Time.time += dt; Time.unscaledTime += dt; Time.frameCount++;
            var live = Live();
            foreach (var m in live) if (!m.started && m) { m.started = true; m.CallMessage("Start"); }
            foreach (var m in live) if (m) m.CallMessage("FixedUpdate");
            foreach (var m in live) if (m) m.CallMessage("Update");
            foreach (var m in live)
                foreach (var kv in m.invokes.ToList())
                {
                    if (!m || kv.Value.at > Time.time) continue;
                    if (kv.Value.repeat < 0) m.invokes.Remove(kv.Key); else m.invokes[kv.Key] = (Time.time + kv.Value.repeat, kv.Value.repeat);
                    m.CallMessage(kv.Key);
                }
            foreach (var c in MonoBehaviour.Routines.ToList()) Step(c);
            MonoBehaviour.Routines.RemoveAll(c => c.Done);
            foreach (var m in live) if (m) m.CallMessage("LateUpdate");
            Input.Down.Clear(); Input.ButtonsDown.Clear();
        }
        /// <summary>Runs one OnGUI pass and returns the text it drew.</summary>
        public static List<string> Gui()
        {
            GUI.Drawn.Clear(); GUI.Fields = 0;
            // OnGUI runs once per pass with Event.current left as it is, unlike Unity, which calls
            // OnGUI for a layout event and again for each other event.
            foreach (var m in Live()) if (m) m.CallMessage("OnGUI");
            return GUI.Drawn.ToList();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour { public Color color { get; set; } = Color.white; public bool raycastTarget { get; set; } public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>(); }
    public class Image : Graphic { public Sprite sprite { get; set; } }
    public class RawImage : Graphic { public Texture texture { get; set; } public Rect uvRect { get; set; } }
    public class Text : Graphic { public string text { get; set; } }
}

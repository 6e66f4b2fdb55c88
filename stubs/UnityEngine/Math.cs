// Stand-in for Unity's math types (UnityEngine): vectors, quaternions (handed on to
// System.Numerics), colours and Mathf, with only the members Hl2Hud and the example host call.
using System;
using SN = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float k) => new(a.x * k, a.y * k, a.z * k);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Inverse(Vector3 a) => new(1f / a.x, 1f / a.y, 1f / a.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
        internal SN.Vector3 N => new(x, y, z);
        internal static Vector3 U(SN.Vector3 v) => new(v.X, v.Y, v.Z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
        private SN.Quaternion N => new(x, y, z, w);
        private static Quaternion U(SN.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
        /// <summary>b first, then a, as in Unity.</summary>
        public static Quaternion operator *(Quaternion a, Quaternion b) => U(a.N * b.N);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.U(SN.Vector3.Transform(v.N, q.N));
        public static Quaternion Inverse(Quaternion q) => U(SN.Quaternion.Inverse(q.N));

        /// <summary>The rotation that turns +z to forward and +y toward up; identity for a zero
        /// forward, as in Unity.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            if (forward.magnitude < 1e-6f) return identity;
            var f = SN.Vector3.Normalize(forward.N);
            var r = SN.Vector3.Normalize(SN.Vector3.Cross(up.N, f));
            var u = SN.Vector3.Cross(f, r);
            var m = new SN.Matrix4x4(r.X, r.Y, r.Z, 0f, u.X, u.Y, u.Z, 0f, f.X, f.Y, f.Z, 0f, 0f, 0f, 0f, 1f);
            return U(SN.Quaternion.Normalize(SN.Quaternion.CreateFromRotationMatrix(m)));
        }

        /// <summary>Degrees in Unity's order: z, then x, then y.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = this * Vector3.forward, u = this * Vector3.up, r = this * new Vector3(1f, 0f, 0f);
                float D(float rad) => Mathf.Repeat(rad * Mathf.Rad2Deg, 360f);
                return new Vector3(D(MathF.Asin(Mathf.Clamp(-f.y, -1f, 1f))), D(MathF.Atan2(f.x, f.z)), D(MathF.Atan2(r.y, u.y)));
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        /// <summary>#RRGGBBAA.</summary>
        public override string ToString()
        {
            // Unity prints a colour as RGBA(r, g, b, a) with decimals; this stub prints hex bytes,
            // so white is #FFFFFFFF.
            int B(float v) => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
            return $"#{B(r):X2}{B(g):X2}{B(b):X2}{B(a):X2}";
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float v) => MathF.Abs(v);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Cos(float v) => MathF.Cos(v);
        public static float Exp(float v) => MathF.Exp(v);
        public static float Pow(float v, float p) => MathF.Pow(v, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
        public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
        public static int RoundToInt(float v) => (int)MathF.Round(v);

        /// <summary>
        /// The table is a seeded shuffle of 0..255 repeated once, so indexes up to 511 need no
        /// wrap; Unity's noise uses its own table, so values at a given point differ from Unity's.
        /// </summary>
        private static readonly int[] Perm = MakePerm();
        private static int[] MakePerm()
        {
            var p = new int[512];
            var rng = new Random(1);
            for (int i = 0; i < 256; i++) p[i] = i;
            for (int i = 255; i > 0; i--) { int j = rng.Next(i + 1); (p[i], p[j]) = (p[j], p[i]); }
            for (int i = 0; i < 256; i++) p[256 + i] = p[i];
            return p;
        }

        /// <summary>2D gradient noise, smooth, in 0..1.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)MathF.Floor(x) & 255, yi = (int)MathF.Floor(y) & 255;
            float xf = x - MathF.Floor(x), yf = y - MathF.Floor(y);
            float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
            float Grad(int h, float gx, float gy) => ((h & 1) == 0 ? gx : -gx) + ((h & 2) == 0 ? gy : -gy);
            float u = Fade(xf), v = Fade(yf);
            int a = Perm[xi] + yi, b = Perm[xi + 1] + yi;
            float n = Lerp(Lerp(Grad(Perm[a], xf, yf), Grad(Perm[b], xf - 1f, yf), u),
                           Lerp(Grad(Perm[a + 1], xf, yf - 1f), Grad(Perm[b + 1], xf - 1f, yf - 1f), u), v);
            return Clamp01(0.5f + 0.5f * n);
        }
    }
}

// Stand-in for Unity.Mathematics (part of the Unity stand-in, not the real package).
#pragma warning disable CS8981 // lower-case type names, as in Unity.Mathematics
using System;

namespace Unity.Mathematics
{
    /// <summary>The math functions the package calls, component-wise on vectors like Unity's math.</summary>
    public static class math
    {
        public const float PI = 3.14159265358979323846f;
        public const float SQRT2 = 1.41421356237309504880f;
        public const float EPSILON = 1.1920928955078125e-7f;

        public static uint asuint(float x) => BitConverter.SingleToUInt32Bits(x);
        public static float asfloat(uint x) => BitConverter.UInt32BitsToSingle(x);
        public static float asfloat(int x) => BitConverter.Int32BitsToSingle(x);
        public static int asint(float x) => BitConverter.SingleToInt32Bits(x);

        public static float3 up() => new float3(0f, 1f, 0f);

        // min / max / clamp / saturate
        public static int min(int x, int y) => x < y ? x : y;
        public static float min(float x, float y) => float.IsNaN(y) || x < y ? x : y;
        public static float2 min(float2 x, float2 y) => new float2(min(x.x, y.x), min(x.y, y.y));
        public static float3 min(float3 x, float3 y) => new float3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z));
        public static int2 min(int2 x, int2 y) => new int2(min(x.x, y.x), min(x.y, y.y));
        public static int3 min(int3 x, int3 y) => new int3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z));

        public static int max(int x, int y) => x > y ? x : y;
        public static float max(float x, float y) => float.IsNaN(y) || x > y ? x : y;
        public static float2 max(float2 x, float2 y) => new float2(max(x.x, y.x), max(x.y, y.y));
        public static float3 max(float3 x, float3 y) => new float3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));
        public static int2 max(int2 x, int2 y) => new int2(max(x.x, y.x), max(x.y, y.y));
        public static int3 max(int3 x, int3 y) => new int3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));

        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float3 clamp(float3 x, float3 a, float3 b) => max(a, min(b, x));
        public static int2 clamp(int2 x, int2 a, int2 b) => max(a, min(b, x));
        public static int3 clamp(int3 x, int3 a, int3 b) => max(a, min(b, x));

        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float2 saturate(float2 x) => new float2(saturate(x.x), saturate(x.y));

        public static float cmin(float3 x) => min(min(x.x, x.y), x.z);
        public static float csum(float3 x) => x.x + x.y + x.z;
        public static float cmax(float2 x) => max(x.x, x.y);
        public static float cmax(float3 x) => max(max(x.x, x.y), x.z);

        // rounding
        public static float ceil(float x) => MathF.Ceiling(x);
        public static float2 ceil(float2 x) => new float2(ceil(x.x), ceil(x.y));
        public static float3 ceil(float3 x) => new float3(ceil(x.x), ceil(x.y), ceil(x.z));

        public static float floor(float x) => MathF.Floor(x);
        public static float2 floor(float2 x) => new float2(floor(x.x), floor(x.y));
        public static float3 floor(float3 x) => new float3(floor(x.x), floor(x.y), floor(x.z));

        public static float round(float x) => MathF.Round(x, MidpointRounding.ToEven);
        public static float2 round(float2 x) => new float2(round(x.x), round(x.y));
        public static float3 round(float3 x) => new float3(round(x.x), round(x.y), round(x.z));

        public static float frac(float x) => x - floor(x);
        public static float3 frac(float3 x) => x - floor(x);

        public static int abs(int x) => x < 0 ? -x : x;
        public static float abs(float x) => MathF.Abs(x);
        public static float3 abs(float3 x) => new float3(abs(x.x), abs(x.y), abs(x.z));

        public static float sign(float x) => (x > 0f ? 1f : 0f) - (x < 0f ? 1f : 0f);
        public static float3 sign(float3 x) => new float3(sign(x.x), sign(x.y), sign(x.z));

        public static int ceilpow2(int x)
        {
            x -= 1;
            x |= x >> 1;
            x |= x >> 2;
            x |= x >> 4;
            x |= x >> 8;
            x |= x >> 16;
            return x + 1;
        }

        // scalar functions
        public static float sqrt(float x) => MathF.Sqrt(x);
        /// <summary>
        /// Unity's managed math, outside Burst, computes pow, sin and cos through System.Math in
        /// double precision and casts the result to float, so these MathF results can differ in the
        /// last bit.
        /// </summary>
        public static float pow(float x, float y) => MathF.Pow(x, y);
        public static float sin(float x) => MathF.Sin(x);
        public static float cos(float x) => MathF.Cos(x);
        public static float radians(float x) => x * 0.0174532925f;
        public static float step(float y, float x) => x >= y ? 1f : 0f;

        public static float smoothstep(float a, float b, float x)
        {
            float t = saturate((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        public static float2 lerp(float2 x, float2 y, float s) => x + s * (y - x);
        public static float3 lerp(float3 x, float3 y, float s) => x + s * (y - x);

        public static float select(float a, float b, bool c) => c ? b : a;
        public static float3 select(float3 a, float3 b, bool3 c) => new float3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z);

        public static bool3 isnan(float3 x) => new bool3(float.IsNaN(x.x), float.IsNaN(x.y), float.IsNaN(x.z));

        public static bool any(bool2 x) => x.x || x.y;
        public static bool all(bool3 x) => x.x && x.y && x.z;
        public static bool any(bool3 x) => x.x || x.y || x.z;

        // geometry
        public static float dot(float2 x, float2 y) => x.x * y.x + x.y * y.y;
        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static float dot(float4 x, float4 y) => x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w;

        public static float3 cross(float3 x, float3 y) => new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);

        public static float length(float2 x) => sqrt(dot(x, x));
        public static float length(float3 x) => sqrt(dot(x, x));
        public static float lengthsq(float3 x) => dot(x, x);
        public static float distance(float2 x, float2 y) => length(y - x);
        public static float distance(float3 x, float3 y) => length(y - x);
        public static float distancesq(float2 x, float2 y) => dot(y - x, y - x);
        public static float distancesq(float3 x, float3 y) => lengthsq(y - x);

        public static float3 normalize(float3 x) => x * (1f / sqrt(dot(x, x)));

        // matrices
        public static float4 mul(float4x4 a, float4 b) => a.c0 * b.x + a.c1 * b.y + a.c2 * b.z + a.c3 * b.w;

        public static float4x4 mul(float4x4 a, float4x4 b) => new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3));

        /// <summary>Transforms a point (w = 1); no perspective divide, as in Unity.</summary>
        public static float3 transform(float4x4 a, float3 b) => mul(a, new float4(b, 1f)).xyz;

        /// <summary>Transforms a direction (w = 0).</summary>
        public static float3 rotate(float4x4 a, float3 b) => mul(a, new float4(b, 0f)).xyz;

        public static float4x4 inverse(float4x4 m)
        {
            // System.Numerics stores M{row}{col}; the inverse does not depend on layout as long as it is read back the same way.
            var n = new System.Numerics.Matrix4x4(
                m.c0.x, m.c1.x, m.c2.x, m.c3.x,
                m.c0.y, m.c1.y, m.c2.y, m.c3.y,
                m.c0.z, m.c1.z, m.c2.z, m.c3.z,
                m.c0.w, m.c1.w, m.c2.w, m.c3.w);
            System.Numerics.Matrix4x4.Invert(n, out var r);
            return new float4x4(
                new float4(r.M11, r.M21, r.M31, r.M41),
                new float4(r.M12, r.M22, r.M32, r.M42),
                new float4(r.M13, r.M23, r.M33, r.M43),
                new float4(r.M14, r.M24, r.M34, r.M44));
        }

        // quaternions
        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value;
            float4 q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y - p.x * q.z + p.y * q.w + p.z * q.x,
                p.w * q.z + p.x * q.y - p.y * q.x + p.z * q.w,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }

        public static float3 mul(quaternion q, float3 v) => rotate(q, v);

        public static float3 rotate(quaternion q, float3 v)
        {
            float3 u = q.value.xyz;
            float3 t = 2f * cross(u, v);
            return v + q.value.w * t + cross(u, t);
        }

        public static quaternion inverse(quaternion q)
        {
            float4 x = q.value;
            float r = 1f / dot(x, x);
            return new quaternion(-x.x * r, -x.y * r, -x.z * r, x.w * r);
        }
    }
}

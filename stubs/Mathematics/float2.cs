// Stand-in for Unity.Mathematics (part of the Unity stand-in, not the real package).
#pragma warning disable CS8981 // lower-case type names, as in Unity.Mathematics
using System;

namespace Unity.Mathematics
{
    /// <summary>
    /// Unlike Unity's float2, this stub has no ==, !=, &lt;=, &gt;= or % operators and no swizzles
    /// such as yx.
    /// </summary>
    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public static readonly float2 zero;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float2(float v)
        {
            x = v;
            y = v;
        }

        public static implicit operator float2(float v) => new float2(v);
        public static implicit operator float2(int2 v) => new float2(v.x, v.y);
        public static explicit operator float2(double2 v) => new float2((float)v.x, (float)v.y);
        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);
        public static float2 operator -(float2 a) => new float2(-a.x, -a.y);

        public static bool2 operator <(float2 a, float2 b) => new bool2(a.x < b.x, a.y < b.y);
        public static bool2 operator >(float2 a, float2 b) => new bool2(a.x > b.x, a.y > b.y);

        public bool Equals(float2 other) => x == other.x && y == other.y;
        public override bool Equals(object o) => o is float2 other && Equals(other);
        public override int GetHashCode() => (int)(math.asuint(x) * 0xFA3A3285u + math.asuint(y) * 0xAD55999Du + 0xDCDD5341u);
        public override string ToString() => $"float2({x}f, {y}f)";
    }

    /// <summary>
    /// Unity's double2 also has arithmetic operators and conversions, which this stub lacks.
    /// </summary>
    public struct double2
    {
        public double x;
        public double y;

        public double2(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }
}

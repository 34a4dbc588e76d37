// Stand-in for Unity.Mathematics (part of the Unity stand-in, not the real package).
#pragma warning disable CS8981 // lower-case type names, as in Unity.Mathematics
using System;

namespace Unity.Mathematics
{
    /// <summary>IEEE 754 binary16 stored as raw bits, like Unity's half.</summary>
    public struct half : IEquatable<half>
    {
        public ushort value;

        public static float MaxValue => 65504.0f;
        public static float MinValue => -65504.0f;

        public half(float v)
        {
            value = BitConverter.HalfToUInt16Bits((Half)v);
        }

        public static explicit operator half(float v) => new half(v);
        public static explicit operator half(double v) => new half((float)v);
        public static implicit operator float(half d) => (float)BitConverter.UInt16BitsToHalf(d.value);
        public static implicit operator double(half d) => (double)BitConverter.UInt16BitsToHalf(d.value);

        public bool Equals(half other) => value == other.value;
        public override bool Equals(object o) => o is half other && Equals(other);
        public override int GetHashCode() => value;
        public override string ToString() => ((float)this).ToString();
    }

    /// <summary>
    /// Unity's half3 can also be built from three halves or from one half; this stub builds one
    /// only from a float3.
    /// </summary>
    public struct half3
    {
        public half x;
        public half y;
        public half z;

        public half3(float3 v)
        {
            x = new half(v.x);
            y = new half(v.y);
            z = new half(v.z);
        }

        public static explicit operator half3(float3 v) => new half3(v);
        public override string ToString() => $"half3({x}, {y}, {z})";
    }
}

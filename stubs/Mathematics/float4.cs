// Stand-in for Unity.Mathematics (part of the Unity stand-in, not the real package).
#pragma warning disable CS8981 // lower-case type names, as in Unity.Mathematics
using System;

namespace Unity.Mathematics
{
    public struct float4 : IEquatable<float4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float4(float3 xyz, float w)
        {
            x = xyz.x;
            y = xyz.y;
            z = xyz.z;
            this.w = w;
        }

        public float4(float2 xy, float z, float w)
        {
            x = xy.x;
            y = xy.y;
            this.z = z;
            this.w = w;
        }

        /// <summary>
        /// These are read-only here; Unity's xy and xyz swizzles can also be assigned.
        /// </summary>
        public float2 xy => new float2(x, y);
        public float3 xyz => new float3(x, y, z);

        public static implicit operator float4(UnityEngine.Vector4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator UnityEngine.Vector4(float4 v) => new UnityEngine.Vector4(v.x, v.y, v.z, v.w);

        /// <summary>
        /// Only these two arithmetic operators exist here; Unity's float4 also has subtraction,
        /// division and component-wise products.
        /// </summary>
        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);

        public bool Equals(float4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object o) => o is float4 other && Equals(other);
        public override int GetHashCode() => (int)(math.asuint(x) * 0xE69626FFu + math.asuint(y) * 0xBD010EEBu + math.asuint(z) * 0x9CEDE1D1u + math.asuint(w) * 0x43BE0B51u + 0xAF836EE1u);
        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }
}

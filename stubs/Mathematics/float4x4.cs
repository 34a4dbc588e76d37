// Stand-in for Unity.Mathematics (part of the Unity stand-in, not the real package).
#pragma warning disable CS8981 // lower-case type names, as in Unity.Mathematics
using System;

namespace Unity.Mathematics
{
    /// <summary>Column-major 4x4 matrix (c0..c3 are columns), like Unity's float4x4.</summary>
    public struct float4x4 : IEquatable<float4x4>
    {
        public float4 c0;
        public float4 c1;
        public float4 c2;
        public float4 c3;

        public static readonly float4x4 zero;

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
            this.c3 = c3;
        }

        /// <summary>Column by index.</summary>
        public float4 this[int index]
        {
            // The getter returns a copy of the column, so nothing can be written through m[i],
            // unlike Unity's indexer, which returns the column by reference; a bad index also
            // throws here on every build.
            get
            {
                switch (index)
                {
                    case 0: return c0;
                    case 1: return c1;
                    case 2: return c2;
                    case 3: return c3;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public static float4x4 Translate(float3 vector)
        {
            return new float4x4(
                new float4(1f, 0f, 0f, 0f),
                new float4(0f, 1f, 0f, 0f),
                new float4(0f, 0f, 1f, 0f),
                new float4(vector, 1f));
        }

        public static float4x4 Scale(float3 s)
        {
            return new float4x4(
                new float4(s.x, 0f, 0f, 0f),
                new float4(0f, s.y, 0f, 0f),
                new float4(0f, 0f, s.z, 0f),
                new float4(0f, 0f, 0f, 1f));
        }

        public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale)
        {
            float3x3 r = new float3x3(rotation);
            return new float4x4(
                new float4(r.c0 * scale.x, 0f),
                new float4(r.c1 * scale.y, 0f),
                new float4(r.c2 * scale.z, 0f),
                new float4(translation, 1f));
        }

        public static implicit operator float4x4(UnityEngine.Matrix4x4 m)
        {
            return new float4x4(
                new float4(m.m00, m.m10, m.m20, m.m30),
                new float4(m.m01, m.m11, m.m21, m.m31),
                new float4(m.m02, m.m12, m.m22, m.m32),
                new float4(m.m03, m.m13, m.m23, m.m33));
        }

        public static implicit operator UnityEngine.Matrix4x4(float4x4 m)
        {
            return new UnityEngine.Matrix4x4(m.c0, m.c1, m.c2, m.c3);
        }

        public bool Equals(float4x4 other) => c0.Equals(other.c0) && c1.Equals(other.c1) && c2.Equals(other.c2) && c3.Equals(other.c3);
        public override bool Equals(object o) => o is float4x4 other && Equals(other);
        /// <summary>
        /// The hash values differ from Unity's, which come from math.hash.
        /// </summary>
        public override int GetHashCode() => c0.GetHashCode() ^ (c1.GetHashCode() * 31) ^ (c2.GetHashCode() * 131) ^ (c3.GetHashCode() * 1031);
    }
}

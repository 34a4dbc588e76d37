// Stand-in for Unity.Mathematics (part of the Unity stand-in, not the real package).
#pragma warning disable CS8981 // lower-case type names, as in Unity.Mathematics
using System;

namespace Unity.Mathematics
{
    public struct int2 : IEquatable<int2>
    {
        public int x;
        public int y;

        public static readonly int2 zero;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int2(int v)
        {
            x = v;
            y = v;
        }

        public int2(float2 v)
        {
            x = (int)v.x;
            y = (int)v.y;
        }

        public static implicit operator int2(int v) => new int2(v);
        public static explicit operator int2(float2 v) => new int2(v);

        /// <summary>
        /// Only + and - exist here; Unity's int2 also has *, /, %, bitwise, shift and comparison
        /// operators.
        /// </summary>
        public static int2 operator +(int2 a, int2 b) => new int2(a.x + b.x, a.y + b.y);
        public static int2 operator -(int2 a, int2 b) => new int2(a.x - b.x, a.y - b.y);

        public bool Equals(int2 other) => x == other.x && y == other.y;
        public override bool Equals(object o) => o is int2 other && Equals(other);
        public override int GetHashCode() => (int)((uint)x * 0x83B58237u + (uint)y * 0x833E3E29u + 0xA9D919BFu);
        public override string ToString() => $"int2({x}, {y})";
    }
}

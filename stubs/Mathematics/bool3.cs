// Stand-in for Unity.Mathematics (part of the Unity stand-in, not the real package).
#pragma warning disable CS8981 // lower-case type names, as in Unity.Mathematics
using System;

namespace Unity.Mathematics
{
    public struct bool3 : IEquatable<bool3>
    {
        public bool x;
        public bool y;
        public bool z;

        public bool3(bool x, bool y, bool z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static bool3 operator !(bool3 v) => new bool3(!v.x, !v.y, !v.z);

        public bool Equals(bool3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object o) => o is bool3 other && Equals(other);
        /// <summary>
        /// Packs the three flags into bits 0 to 2, whereas Unity's bool3 hashes through math.hash.
        /// </summary>
        public override int GetHashCode() => (x ? 1 : 0) | (y ? 2 : 0) | (z ? 4 : 0);
        public override string ToString() => $"bool3({x}, {y}, {z})";
    }
}

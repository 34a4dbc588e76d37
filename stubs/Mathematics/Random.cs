// Stand-in for Unity.Mathematics (part of the Unity stand-in, not the real package).
namespace Unity.Mathematics
{
    /// <summary>Xorshift32 generator with the same state steps and mappings as Unity's Random.</summary>
    public struct Random
    {
        public uint state;

        public Random(uint seed)
        {
            state = seed;
            NextState();
        }

        public static Random CreateFromIndex(uint index) => new Random(WangHash(index + 62u));

        static uint WangHash(uint n)
        {
            n = (n ^ 61u) ^ (n >> 16);
            n *= 9u;
            n ^= n >> 4;
            n *= 0x27d4eb2du;
            n ^= n >> 15;
            return n;
        }

        uint NextState()
        {
            uint t = state;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return t;
        }

        /// <summary>Uniform in [0, 1).</summary>
        public float NextFloat() => math.asfloat(0x3f800000u | (NextState() >> 9)) - 1f;

        public float3 NextFloat3()
        {
            float x = NextFloat();
            float y = NextFloat();
            float z = NextFloat();
            return new float3(x, y, z);
        }

        /// <summary>Uniform in [0, max).</summary>
        public float3 NextFloat3(float3 max) => NextFloat3() * max;

        /// <summary>Uniform in [min, max).</summary>
        public float3 NextFloat3(float3 min, float3 max) => NextFloat3() * (max - min) + min;

        /// <summary>Uniform in [min, max).</summary>
        public int NextInt(int min, int max)
        {
            uint range = (uint)(max - min);
            return (int)((NextState() * (ulong)range) >> 32) + min;
        }
    }
}

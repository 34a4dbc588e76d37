namespace Brivatia
{
    // MurmurHash3 steps, as used by HashState
    public static class HashUtil
    {
        static uint RotateLeft(uint value, int bits)
        {
            return (value << bits) | (value >> (32 - bits));
        }

        // Final avalanche of a value mixed with a seed
        public static uint MixU32(uint value, uint seed)
        {
            // The seed goes in before the avalanche, so one value hashed with different seeds
            // gives different hashes.
            uint hash = value ^ seed;
            hash ^= hash >> 16;
            hash *= 0x85ebca6b;
            hash ^= hash >> 13;
            hash *= 0xc2b2ae35;
            hash ^= hash >> 16;
            return hash;
        }

        // Folds one 32 bit block into the running hash
        public static uint Crush32(uint hash, uint value, uint constant)
        {
            uint block = RotateLeft(value * 0xcc9e2d51, 15) * 0x1b873593;
            hash = RotateLeft(hash ^ block, 13);
            // uint arithmetic wraps on overflow, which the mixing relies on.
            return hash * 5 + constant;
        }
    }
}

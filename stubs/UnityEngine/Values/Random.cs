// Stand-in for Unity's value types (part of the Unity stand-in, not the engine): UnityEngine.Random (a static
// generator; value in [0, 1] inclusive, as in Unity).
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Generator = new System.Random();

        public static float value => (float)(s_Generator.Next(0, 16777217) / 16777216.0);

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }
    }
}

// Stand-in for Unity.Mathematics (part of the Unity stand-in, not the real package).
#pragma warning disable CS8981 // lower-case type names, as in Unity.Mathematics
namespace Unity.Mathematics
{
    public struct bool2
    {
        public bool x;
        public bool y;

        public bool2(bool x, bool y)
        {
            this.x = x;
            this.y = y;
        }
    }
}

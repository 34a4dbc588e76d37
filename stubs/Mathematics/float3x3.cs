// Stand-in for Unity.Mathematics (part of the Unity stand-in, not the real package).
#pragma warning disable CS8981 // lower-case type names, as in Unity.Mathematics
namespace Unity.Mathematics
{
    /// <summary>Column-major 3x3 matrix (c0..c2 are columns), like Unity's float3x3.</summary>
    public struct float3x3
    {
        public float3 c0;
        public float3 c1;
        public float3 c2;

        /// <summary>Rotation matrix of a unit quaternion.</summary>
        public float3x3(quaternion q)
        {
            float x = q.value.x;
            float y = q.value.y;
            float z = q.value.z;
            float w = q.value.w;
            c0 = new float3(1f - 2f * (y * y + z * z), 2f * (x * y + w * z), 2f * (x * z - w * y));
            c1 = new float3(2f * (x * y - w * z), 1f - 2f * (x * x + z * z), 2f * (y * z + w * x));
            c2 = new float3(2f * (x * z + w * y), 2f * (y * z - w * x), 1f - 2f * (x * x + y * y));
        }
    }
}

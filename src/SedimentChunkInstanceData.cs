using System.Runtime.InteropServices;
using Unity.Mathematics;

namespace Brivatia
{
    /// <summary>
    /// One element of the chunk's _InstanceDataBuffer, written by the SedimentChunkTransforms compute shader
    /// and read by the fragment transforms, bake and draw shaders.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SedimentChunkInstanceData
    {
        // Stride of the compute buffer, in bytes
        public const int SIZE = sizeof(float) * (16 + 4);

        // The instance's transform in the chunk's local space
        public float4x4 transform;
        // The instance's node state as in the fill data texture: fill, glow, fracture, regrow glow
        public float4 state;
    }
}

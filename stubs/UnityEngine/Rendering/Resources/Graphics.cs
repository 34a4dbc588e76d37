// Stand-in for UnityEngine.Graphics, LightProbeProxyVolume and UnityEngine.Rendering's CommandBuffer,
// RenderTargetIdentifier and AsyncGPUReadback (part of the Unity stand-in, not the engine). There is no GPU: draws
// draw nothing (after Unity's argument checks), and a readback is done at once, giving the pixels of a texture that
// keeps them and zeros for a render texture.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class LightProbeProxyVolume : Behaviour
    {
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows, bool useLightProbes)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        }

        public static void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, Bounds bounds, int count,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
            int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes,
            LightProbeProxyVolume lightProbeProxyVolume = null)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
        }

        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs,
            int argsOffset = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On,
            bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes,
            LightProbeProxyVolume lightProbeProxyVolume = null)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            if (bufferWithArgs == null) throw new ArgumentNullException(nameof(bufferWithArgs));
        }

        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount, int instanceCount = 1,
            Camera camera = null, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On,
            bool receiveShadows = true, int layer = 0)
        {
            if (material == null) throw new ArgumentNullException(nameof(material));
        }

        // Creates the render textures the buffer renders into, as running it on a GPU would.
        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            foreach (var target in buffer.m_Targets)
            {
                if (target != null && !target.IsCreated()) target.Create();
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        internal readonly Texture m_Texture;

        public RenderTargetIdentifier(Texture tex)
        {
            m_Texture = tex;
        }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);

        /// <summary>
        /// A RenderBuffer gives an identifier with no texture, so SetRenderTarget records nothing
        /// for it and ExecuteCommandBuffer creates nothing for it, whereas Unity's identifier
        /// refers to that buffer.
        /// </summary>
        public static implicit operator RenderTargetIdentifier(RenderBuffer buf) => new RenderTargetIdentifier(null);
    }

    // Records nothing but the render textures it targets; its commands do nothing when executed.
    public class CommandBuffer : IDisposable
    {
        internal readonly List<RenderTexture> m_Targets = new List<RenderTexture>();

        public string name { get; set; } = "";

        public void Clear() => m_Targets.Clear();

        public void Release() => Clear();

        public void Dispose() => Release();

        public void SetRenderTarget(RenderTargetIdentifier rt)
        {
            if (rt.m_Texture is RenderTexture renderTexture) m_Targets.Add(renderTexture);
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
        }
    }

    public struct AsyncGPUReadbackRequest
    {
        // Pinned, so that the arrays GetData gives stay valid while the request is held.
        readonly byte[] m_Data;

        internal AsyncGPUReadbackRequest(byte[] data)
        {
            m_Data = data;
        }

        // A default request holds no data: it counts as done, with an error.
        public bool done => true;

        public bool hasError => m_Data == null;

        /// <summary>
        /// Returns at once because the request is already done; Unity's blocks until the readback
        /// finishes.
        /// </summary>
        public void WaitForCompletion()
        {
        }

        /// <summary>
        /// The layer argument is ignored: every slice read back comes as one array, whereas Unity
        /// gives the data of the chosen layer.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_Data == null) throw new InvalidOperationException("Cannot access the data as the readback request has an error.");
            return NativeSpan.View<T>(m_Data, 0, m_Data.Length);
        }
    }

    public static class AsyncGPUReadback
    {
        // Done at once: the callback runs before Request returns.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
        {
            if (src is RenderTexture renderTexture && !renderTexture.IsCreated()) renderTexture.Create();
            int depth = src is RenderTexture rt ? rt.slices : src.m_Depth;
            int pixels = Texture.MipExtent(src.width, mipIndex) * Texture.MipExtent(src.height, mipIndex) * Texture.MipExtent(depth, mipIndex);
            int size = Texture.PixelSize(dstFormat);
            var data = NativeSpan.Pinned(pixels * size);
            if (src.m_Data != null)
            {
                var source = src.m_Data.AsSpan(src.MipOffset(mipIndex), src.MipPixelCount(mipIndex) * Texture.PixelSize(src.m_Format));
                if (src.m_Format == dstFormat) source.CopyTo(data);
                else
                {
                    int sourceSize = Texture.PixelSize(src.m_Format);
                    for (int i = 0; i < pixels; i++)
                    {
                        Texture.Encode(dstFormat, data.AsSpan(i * size, size), Texture.Decode(src.m_Format, source.Slice(i * sourceSize, sourceSize)));
                    }
                }
            }
            var request = new AsyncGPUReadbackRequest(data);
            callback?.Invoke(request);
            return request;
        }
    }
}

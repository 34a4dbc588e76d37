/*
 * Helpers that reuse a render texture or compute buffer while it still fits, and otherwise free it
 * and return a new one; callers must store the returned object.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Brivatia
{
    public static class TextureUtil
    {
        public static RenderTexture ResizeTexture(RenderTexture texture, int width, int height)
        {
            // Only size is compared, so a texture of matching size but a different format is
            // returned unchanged.
            if (texture == null || texture.width != width || texture.height != height)
            {
                if (texture != null)
                {
                    texture.Release();
                }

                texture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGBFloat)
                {
                    enableRandomWrite = true
                };
                texture.Create();
            }

            return texture;
        }

        public static ComputeBuffer EnsureBufferIsValidForCount<T>(ComputeBuffer buffer, int count) where T : struct
        {
            int stride = System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));

            if (buffer == null)
            {
                ResourceUtil.Track($"Creating new ComputeBuffer for {count} elements");
                buffer = new ComputeBuffer(count, stride);
                return buffer;
            }
            
            // Buffers only grow: one with at least count elements and the same stride is reused,
            // e.g. a 100-element buffer serves a request for 50.
            if (buffer.count < count || buffer.stride != stride)
            {
                ResourceUtil.Track($" .. Recreating ComputeBuffer for {count} elements");
                buffer.Dispose();
                buffer = new ComputeBuffer(count, stride);
                return buffer;
            }

            return buffer;
        }
    }
}

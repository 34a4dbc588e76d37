// Stand-in for UnityEngine.Texture, Texture2D, Texture3D, TextureFormat and TextureWrapMode (part of the Unity
// stand-in, not the engine): Texture2D and Texture3D keep their pixels, every mip level one after another, in CPU
// memory that the NativeArrays of GetRawTextureData<T> and GetPixelData<T> view directly. There is no GPU: Apply
// uploads nothing and does not regenerate mip levels.
using System;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
        ARGB32 = 5,
        RGBA64 = 74
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;
        internal int m_Depth = 1;
        internal int m_MipCount = 1;
        internal TextureFormat m_Format = TextureFormat.RGBA32;
        // CPU pixel memory (null for render textures): mip 0 first, then each smaller level.
        internal byte[] m_Data;

        internal Texture()
        {
        }

        public virtual int width
        {
            get => m_Width;
            set => throw new NotSupportedException("Setting the width of a texture is not supported.");
        }

        public virtual int height
        {
            get => m_Height;
            set => throw new NotSupportedException("Setting the height of a texture is not supported.");
        }

        public virtual int mipmapCount => m_MipCount;

        public TextureWrapMode wrapMode { get; set; }

        internal static int PixelSize(TextureFormat format)
        {
            // Any format other than these three throws ArgumentException here, so Allocate and
            // every constructor that uses it fail for such formats. Unity supports many more
            // texture formats.
            switch (format)
            {
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                    return 4;
                case TextureFormat.RGBA64:
                    return 8;
                default:
                    throw new ArgumentException($"Texture format {format} is not supported.");
            }
        }

        internal static int FullMipChain(int width, int height, int depth)
        {
            int size = Math.Max(width, Math.Max(height, depth)), count = 1;
            while (size > 1)
            {
                size >>= 1;
                count++;
            }
            return count;
        }

        internal static int MipExtent(int extent, int mip) => Math.Max(1, extent >> mip);

        internal int MipPixelCount(int mip) => MipExtent(m_Width, mip) * MipExtent(m_Height, mip) * MipExtent(m_Depth, mip);

        internal int MipOffset(int mip)
        {
            int offset = 0;
            for (int i = 0; i < mip; i++) offset += MipPixelCount(i) * PixelSize(m_Format);
            return offset;
        }

        internal void Allocate(int width, int height, int depth, TextureFormat format, int mipCount)
        {
            m_Width = width;
            m_Height = height;
            m_Depth = depth;
            m_Format = format;
            m_MipCount = mipCount < 0 ? FullMipChain(width, height, depth) : Math.Max(mipCount, 1);
            m_Data = NativeSpan.Pinned(MipOffset(m_MipCount));
        }

        internal NativeArray<T> View<T>(int mip) where T : struct
        {
            int offset = MipOffset(mip);
            return NativeSpan.View<T>(m_Data, offset, MipOffset(mip + 1) - offset);
        }

        internal NativeArray<T> ViewAll<T>() where T : struct => NativeSpan.View<T>(m_Data, 0, m_Data.Length);

        internal static Color Decode(TextureFormat format, ReadOnlySpan<byte> p)
        {
            switch (format)
            {
                case TextureFormat.RGBA32:
                    return new Color32(p[0], p[1], p[2], p[3]);
                case TextureFormat.ARGB32:
                    return new Color32(p[1], p[2], p[3], p[0]);
                default:
                    var s = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ushort>(p);
                    return new Color(s[0] / 65535f, s[1] / 65535f, s[2] / 65535f, s[3] / 65535f);
            }
        }

        internal static void Encode(TextureFormat format, Span<byte> p, Color color)
        {
            switch (format)
            {
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                    Color32 c = color;
                    int at = format == TextureFormat.ARGB32 ? 1 : 0;
                    p[at] = c.r;
                    p[at + 1] = c.g;
                    p[at + 2] = c.b;
                    p[(at + 3) % 4] = c.a;
                    break;
                default:
                    var s = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ushort>(p);
                    s[0] = (ushort)Math.Round(Mathf.Clamp01(color.r) * 65535f);
                    s[1] = (ushort)Math.Round(Mathf.Clamp01(color.g) * 65535f);
                    s[2] = (ushort)Math.Round(Mathf.Clamp01(color.b) * 65535f);
                    s[3] = (ushort)Math.Round(Mathf.Clamp01(color.a) * 65535f);
                    break;
            }
        }

        // Coordinates outside the texture are clamped or repeated as the wrap mode says, as SetPixel and GetPixel do.
        internal int PixelByteOffset(int x, int y, int z, int mip)
        {
            int w = MipExtent(m_Width, mip), h = MipExtent(m_Height, mip), d = MipExtent(m_Depth, mip);
            x = Wrap(x, w);
            y = Wrap(y, h);
            z = Wrap(z, d);
            return MipOffset(mip) + ((z * h + y) * w + x) * PixelSize(m_Format);
        }

        int Wrap(int value, int extent)
        {
            if (wrapMode == TextureWrapMode.Clamp) return Math.Clamp(value, 0, extent - 1);
            return ((value % extent) + extent) % extent;
        }

        internal override Object CloneObject(Transform parent, bool worldPositionStays)
        {
            var clone = (Texture)base.CloneObject(parent, worldPositionStays);
            if (m_Data != null)
            {
                clone.m_Data = NativeSpan.Pinned(m_Data.Length);
                m_Data.AsSpan().CopyTo(clone.m_Data);
            }
            return clone;
        }
    }

    public sealed class Texture2D : Texture
    {
        // What Resources.Load gives: a 1x1 RGBA32 texture without mip levels.
        Texture2D()
        {
            Allocate(1, 1, 1, TextureFormat.RGBA32, 1);
        }

        /// <summary>
        /// The linear argument is ignored in both constructors, so no texture records that its data
        /// is linear. In Unity it stops sampling from converting the data from sRGB.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height, 1, textureFormat, mipChain ? -1 : 1);
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            Allocate(width, height, 1, textureFormat, mipCount);
        }

        public TextureFormat format => m_Format;

        public byte[] GetRawTextureData() => (byte[])m_Data.Clone();

        public NativeArray<T> GetRawTextureData<T>() where T : struct => ViewAll<T>();

        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => View<T>(mipLevel);

        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < m_Data.Length)
            {
                throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            data.AsSpan(0, m_Data.Length).CopyTo(m_Data);
        }

        public void SetPixel(int x, int y, Color color) => Encode(m_Format, m_Data.AsSpan(PixelByteOffset(x, y, 0, 0), PixelSize(m_Format)), color);

        public Color GetPixel(int x, int y) => Decode(m_Format, m_Data.AsSpan(PixelByteOffset(x, y, 0, 0), PixelSize(m_Format)));

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Keeps the format and whether there are mip levels; the new pixels are blank, as after Unity's Resize.
        public bool Resize(int width, int height)
        {
            Allocate(width, height, 1, m_Format, m_MipCount > 1 ? -1 : 1);
            return true;
        }

        // Render textures hold no pixels here, so the pixels read are blank (all zero).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // Only mip 0 is written here, and recalculateMipMaps is ignored, so smaller mip levels
            // keep their old bytes. Unity rebuilds them when recalculateMipMaps is true.
            int size = PixelSize(m_Format);
            for (int y = 0; y < (int)source.height; y++)
            {
                int row = destY + y;
                if (row < 0 || row >= m_Height) continue;
                for (int x = 0; x < (int)source.width; x++)
                {
                    int column = destX + x;
                    if (column >= 0 && column < m_Width) m_Data.AsSpan((row * m_Width + column) * size, size).Clear();
                }
            }
        }
    }

    public sealed class Texture3D : Texture
    {
        // What Resources.Load gives: a 1x1x1 RGBA32 texture without mip levels.
        Texture3D()
        {
            Allocate(1, 1, 1, TextureFormat.RGBA32, 1);
        }

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height, depth, textureFormat, mipChain ? -1 : 1);
        }

        public int depth => m_Depth;

        public TextureFormat format => m_Format;

        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => View<T>(mipLevel);

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }
}

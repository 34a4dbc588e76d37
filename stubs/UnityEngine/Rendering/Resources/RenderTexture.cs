// Stand-in for UnityEngine.RenderTexture, RenderTextureDescriptor, RenderTextureFormat, RenderTextureReadWrite,
// RenderBuffer and TextureDimension (part of the Unity stand-in, not the engine): sizes and settings only, no pixels.
// As in Unity, a render texture is created by Create(), or implicitly when it is made active, bound to a compute
// shader, rendered into by an executed command buffer or read back.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Tex2D = 2,
        Tex3D = 3
    }
}

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGB64 = 10,
        ARGBFloat = 11,
        RInt = 19
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public struct RenderBuffer
    {
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            dimension = TextureDimension.Tex2D;
            volumeDepth = 1;
            enableRandomWrite = false;
            useMipMap = false;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public TextureDimension dimension { get; set; }
        public int volumeDepth { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }
    }

    public class RenderTexture : Texture
    {
        static RenderTexture s_Active;

        bool m_Created;
        int m_DepthBits;
        int m_VolumeDepth = 1;
        TextureDimension m_Dimension = TextureDimension.Tex2D;
        bool m_EnableRandomWrite;
        bool m_UseMipMap;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        /// <summary>
        /// The readWrite argument is ignored here, so no render texture records whether it is
        /// linear or sRGB; in Unity it decides whether reads and writes convert to and from sRGB.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width;
            m_Height = height;
            m_DepthBits = depth;
            this.format = format;
        }

        public RenderTexture(RenderTextureDescriptor desc)
            : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat)
        {
            m_Dimension = desc.dimension;
            m_VolumeDepth = desc.volumeDepth;
            m_EnableRandomWrite = desc.enableRandomWrite;
            m_UseMipMap = desc.useMipMap;
        }

        // Setting null makes the screen the target.
        public static RenderTexture active
        {
            get => s_Active;
            set
            {
                s_Active = value;
                if (value != null) value.Create();
            }
        }

        public override int width
        {
            get => m_Width;
            set
            {
                if (CheckNotCreated("width")) m_Width = value;
            }
        }

        public override int height
        {
            get => m_Height;
            set
            {
                if (CheckNotCreated("height")) m_Height = value;
            }
        }

        // The bits of the depth buffer, as in Unity (the slices of a 3D texture are volumeDepth).
        public int depth
        {
            get => m_DepthBits;
            set
            {
                if (CheckNotCreated("depth")) m_DepthBits = value;
            }
        }

        public int volumeDepth
        {
            get => m_VolumeDepth;
            set
            {
                if (CheckNotCreated("volumeDepth")) m_VolumeDepth = value;
            }
        }

        public TextureDimension dimension
        {
            get => m_Dimension;
            set
            {
                if (CheckNotCreated("dimension")) m_Dimension = value;
            }
        }

        public bool enableRandomWrite
        {
            get => m_EnableRandomWrite;
            set
            {
                if (CheckNotCreated("enableRandomWrite")) m_EnableRandomWrite = value;
            }
        }

        public bool useMipMap
        {
            get => m_UseMipMap;
            set
            {
                if (CheckNotCreated("useMipMap")) m_UseMipMap = value;
            }
        }

        public RenderTextureFormat format { get; set; }

        public override int mipmapCount => m_UseMipMap ? FullMipChain(m_Width, m_Height, 1) : 1;

        public RenderBuffer depthBuffer => new RenderBuffer();

        // Depth of the texture's data: the slices of a 3D texture, else 1.
        internal int slices => m_Dimension == TextureDimension.Tex3D ? m_VolumeDepth : 1;

        /// <summary>
        /// This only sets the created flag and always returns true. Unity allocates GPU memory here
        /// and can return false when creation fails.
        /// </summary>
        public bool Create()
        {
            m_Created = true;
            return true;
        }

        public void Release() => m_Created = false;

        public bool IsCreated() => m_Created;

        internal override void DestroyNow()
        {
            m_Created = false;
            if (ReferenceEquals(s_Active, this)) s_Active = null;
            base.DestroyNow();
        }

        bool CheckNotCreated(string what)
        {
            if (!m_Created) return true;
            Debug.LogError($"Setting {what} of already created render texture is not supported!");
            return false;
        }
    }
}

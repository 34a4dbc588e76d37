/*
 * Captures an orthographic depth image of a box (size by maxDepth by size) around the transform
 * into a render texture, and can bake that image with the world-to-local matrix into a serialised
 * byte array. While unbaked, the render texture is created on enable, captured once on the first
 * play-mode Update, and refreshed by UpdateCapture. Baked state is restored from the bytes in
 * OnEnable. Bake and Unbake switch modes, and depthTexture and worldToLocal return whichever
 * source matches isBaked. Each switch or refresh raises the static textureUpdated event.
 */
using System;
using System.IO;
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia
{
  [RequireComponent(typeof(TransformChangeDetector))]
  [ExecuteAlways]
  [DefaultExecutionOrder(-1)]
  public class DepthBaker : MonoBehaviour, ITransformChangeListener
  {
    /// <summary>
    /// Written first in the byte stream; Deserialise rejects data whose leading int differs.
    /// </summary>
    public const int serialisationVersion = 0;

    public RenderTexture depthRenderTexture = null;
    public Texture2D depthTexture2D { get; private set; }
    public float pixelsPerMeter = 5.0f;
    public float size = 10.0f;
    public float maxDepth = 10.0f;
    public LayerMask layerMask = ~0;   // Default this to everything

    [HideInInspector]
    public bool isBaked;


    /// <summary>
    /// Layout written by Serialise: version, width, height, mip count, raw byte length, raw bytes,
    /// then 16 matrix floats row by row.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    byte[] serialisedState = null;

    public Texture depthTexture
    {
      get
      {
        if (isBaked) return depthTexture2D;
        return depthRenderTexture;
      }
    }

    /// <summary>
    /// maxDepth is the vertical extent, matching the capture camera's clip range from 0 to
    /// maxDepth.
    /// </summary>
    public Vector3 boxSize
    {
      get
      {
        return new Vector3(size, maxDepth, size);
      }
    }

    public Matrix4x4 worldToLocal
    {
      get => isBaked
        ? bakedWorldToLocal
        : transform.worldToLocalMatrix;
    }

    public bool hasDepth
    {
      get
      {
        return isBaked
          ? depthTexture2D != null
          : depthRenderTexture != null && depthRenderTexture.IsCreated();
      }
    }

    public static event Action<DepthBaker> textureUpdated;

    // Get the power-of-2 size to use for our textures
    int textureSize
    {
      get
      {
        // For size 10 and pixelsPerMeter 5: 50 pixels, ceil 50, next power of two 64; the max
        // keeps the result at least 1.
        var pixelsNeeded = size * pixelsPerMeter;
        var powerLevel = math.ceil(pixelsNeeded);
        var sizeToUse = math.ceilpow2((int)powerLevel);
        return math.max(sizeToUse, 1);
      }
    }

    /// <summary>
    /// Taken in Serialise at bake time, so baked data keeps the transform it was captured with even
    /// if the object later moves.
    /// </summary>
    private Matrix4x4 bakedWorldToLocal;
    void Serialise()
    {
      // ReadPixels reads from the active render texture, so the depth target is made active and
      // the previous one restored afterwards.
      RenderTexture previous = RenderTexture.active;
      RenderTexture.active = depthRenderTexture;

      // Can only read pixel data from a 2D texture, so convert
      if (depthTexture2D != null) SedimentUtil.DestroyObjectAppropriately(depthTexture2D);
      depthTexture2D = new Texture2D(
        depthRenderTexture.width,
        depthRenderTexture.height,
        TextureFormat.ARGB32,
        depthRenderTexture.mipmapCount,
        linear: true
      );

      depthTexture2D.ReadPixels(
        new Rect(0, 0, depthTexture2D.width, depthTexture2D.height),
        destX: 0,
        destY: 0
      );

      depthTexture2D.Apply();
      RenderTexture.active = previous;

      var rawData = depthTexture2D.GetRawTextureData();
      // Rows are written in order 0 to 3 and columns 0 to 3, the same order Deserialise reads them
      // back.
      bakedWorldToLocal = transform.worldToLocalMatrix;

      using (var memStream = new MemoryStream(rawData.Length + 64))
      using (var binws = new BinaryWriter(memStream))
      {
        binws.Write(serialisationVersion);
        binws.Write(depthTexture2D.width);
        binws.Write(depthTexture2D.height);
        binws.Write(depthTexture2D.mipmapCount);
        binws.Write(rawData.Length);
        binws.Write(rawData);
        for (int row = 0; row < 4; row++)
        {
          for (int column = 0; column < 4; column++)
          {
            binws.Write(bakedWorldToLocal[row, column]);
          }
        }
        // GetBuffer returns the whole underlying buffer, which can be longer than the bytes
        // written; Deserialise reads by the stored lengths, so trailing bytes are ignored.
        serialisedState = memStream.GetBuffer();
      }
    }

    /// <summary>
    /// Returns false and clears isBaked on a version mismatch or a non-positive width. Otherwise it
    /// rebuilds the texture and matrix in the order Serialise wrote them.
    /// </summary>
    bool Deserialise()
    {
      using (var memStream = new MemoryStream(serialisedState))
      using (var binrdr = new BinaryReader(memStream))
      {
        if (binrdr.ReadInt32() != serialisationVersion)
        {
          isBaked = false;
          return false;
        }

        var width = binrdr.ReadInt32();
        if (width > 0)
        {
          var height = binrdr.ReadInt32();
          var mipMaps = binrdr.ReadInt32();
          var rawDataSize = binrdr.ReadInt32();
          var rawData = binrdr.ReadBytes(rawDataSize);

          // An existing texture is reused, so its size, format and mip count must already match
          // the stored bytes for LoadRawTextureData.
          if (!depthTexture2D)
          {
            depthTexture2D = new Texture2D(
              width,
              height,
              TextureFormat.ARGB32,
              mipMaps,
              linear: true
            );
          }
          depthTexture2D.LoadRawTextureData(rawData);
          depthTexture2D.Apply();

          for (int row = 0; row < 4; row++)
          {
            for (int column = 0; column < 4; column++)
            {
              bakedWorldToLocal[row, column] = binrdr.ReadSingle();
            }
          }
        }
        else
        {
          isBaked = false;
          return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Serialise must run before TearDownDepthCapture because it reads pixels from the render
    /// texture that teardown destroys.
    /// </summary>
    public void Bake()
    {
      if (!isBaked)
      {
        Serialise();
        isBaked = true;
        TearDownDepthCapture();
        textureUpdated?.Invoke(this);
      }
    }

    /// <summary>
    /// Drops the bytes, recreates or resizes the render texture, then captures. UpdateCapture
    /// returns early unless SetupDeptCapture has produced a created texture.
    /// </summary>
    public void Unbake()
    {
      if (isBaked)
      {
        serialisedState = null;
        isBaked = false;
        SetupDeptCapture();
        UpdateCapture();
      }
    }

    /// <summary>
    /// Baked components restore from bytes and notify listeners; unbaked ones only prepare the
    /// render texture, leaving the capture to Update.
    /// </summary>
    public void OnEnable()
    {
      if (!isBaked)
      {
        SetupDeptCapture();
      }
      else
      {
        Deserialise();
        textureUpdated?.Invoke(this);
      }
    }

    public void OnDestroy()
    {
      if (!isBaked)
      {
        TearDownDepthCapture();
      }
    }

    private bool playmodeCaptured = false;

    /// <summary>
    /// playmodeCaptured limits live capture to one per setup; SetupDeptCapture resets it so the
    /// next Update captures again.
    /// </summary>
    public void Update()
    {
      if (InEditMode()) return;

      // If we're in playmode, generate the texture once when we're started up, 
      if (playmodeCaptured || isBaked) return;
      CaptureDepth();
      playmodeCaptured = true;
    }

    public void OnValidate()
    {
    }

    void ITransformChangeListener.TransformChanged()
    {
      if (InEditMode() && !isBaked)
      {
        UpdateCapture();
      }
    }

    bool InEditMode()
    {
      return false;
    }

    void SetupDeptCapture()
    {
      if (depthRenderTexture == null) CreateTexture();
      else ResizeTexture();
      playmodeCaptured = false;

      if (InEditMode()) CaptureDepth();
    }

    /// <summary>
    /// Releases the GPU memory before destroying the object, then clears the field so hasDepth and
    /// UpdateCapture see no texture.
    /// </summary>
    public void TearDownDepthCapture()
    {
      depthRenderTexture?.Release();
      if (depthRenderTexture != null) SedimentUtil.DestroyObjectAppropriately(depthRenderTexture);
      depthRenderTexture = null;
    }

    void UpdateCapture()
    {
      // !this is Unity's check for a destroyed component; capture is also skipped until a created
      // texture exists.
      if (!this || depthRenderTexture == null || !depthRenderTexture.IsCreated()) return;

      ResizeTexture();
      CaptureDepth();
      textureUpdated?.Invoke(this);
    }

    void CreateTexture()
    {
      if (isBaked) return;

      depthRenderTexture = new RenderTexture(            // Render target
        textureSize,
        textureSize,                                     // We need a 2^n size because of mipmapping
        depth: 8,
        format: RenderTextureFormat.ARGB32,
        RenderTextureReadWrite.Linear);

      depthRenderTexture.useMipMap = true;
      depthRenderTexture.width = textureSize;
      depthRenderTexture.height = textureSize;
      depthRenderTexture.Create();
    }

    /// <summary>
    /// A created render texture is released before its width and height change, then created again
    /// at the new size.
    /// </summary>
    void ResizeTexture()
    {
      // Same size, don't change anything
      if (depthRenderTexture.width == textureSize && depthRenderTexture.height == textureSize) return;

      depthRenderTexture.Release();
      depthRenderTexture.width = textureSize;
      depthRenderTexture.height = textureSize;
      depthRenderTexture.Create();
    }

    void CaptureDepth()
    {
      // The camera sits maxDepth/2 above the origin along local up. With DepthCapture's 90-degree
      // turn it looks down local -Y over a clip range of maxDepth, so it spans the box given by
      // boxSize. The using declaration destroys the temporary camera object when the method
      // returns.
      using var depthCapture = new DepthCapture(depthRenderTexture)
      {
        orthographic = true,                      // Easier to work with orthographic when calculating speed - no FOV needed
        position = transform.TransformPoint(new Vector3(0.0f, maxDepth / 2, 0.0f)),
        rotation = transform.rotation,
        nearClipPlane = 0.0f,
        farClipPlane = maxDepth,
        aspect = 1.0f,                            // Guarantee a square texture
        orthographicSize = size / 2,
        cullingMask = layerMask,
      };

      depthCapture.Capture();
    }
  }
} // Namespace

/*
 * Runs a compute shader over a source render texture to fill a result texture, using two integer
 * intermediate textures named outside and inside. The constructor loads the shader, sizes the
 * thread groups and creates the three textures at the source's size. Update binds everything to
 * kernel 0 and dispatches it repeatedly with a changing _Step. The class owns the three textures
 * it creates and releases them in Dispose; the source stays the caller's.
 */
using System;
using UnityEngine;

namespace Brivatia
{
  public class SdfFromTexture: IDisposable
  {
    readonly ComputeShader compute;
    /// <summary>
    /// Property IDs are resolved once per instance rather than on each Update.
    /// </summary>
    readonly int prop_MaxSteps = Shader.PropertyToID("_MaxSteps");
    readonly int prop_SourceTexture = Shader.PropertyToID("_SourceTexture");
    readonly int prop_OutsideTexture = Shader.PropertyToID("_OutsideTexture");
    readonly int prop_InsideTexture = Shader.PropertyToID("_InsideTexture");
    readonly int prop_ResultTexture = Shader.PropertyToID("_ResultTexture");
    readonly int prop_Size = Shader.PropertyToID("_Size");
    readonly int prop_Step = Shader.PropertyToID("_Step");
    readonly Vector2 size;
    readonly RenderTexture source;
    readonly RenderTexture outsideTexture;
    readonly RenderTexture insideTexture;
    readonly Vector2Int threadGroups;
    public readonly RenderTexture result;

    public SdfFromTexture(RenderTexture source)
    {
      this.source = source;
      size = new Vector2(source.width, source.height);
      // Resources.Load returns the shared asset, so the name change applies to that asset, not to
      // a copy.
      compute = Resources.Load<ComputeShader>("SdfFromTexture");
      compute.name = "SdfFromTexture compute";

      uint threadsX, threadsY, forgetThreadsZ;
      compute.GetKernelThreadGroupSizes(0, out threadsX, out threadsY, out forgetThreadsZ);
      // Rounds up so every texel is covered: a 100x100 source with 8x8 threads per group gives
      // ceil(12.5) = 13 groups per axis.
      threadGroups = Vector2Int.CeilToInt(size / new Vector2(threadsX, threadsY));

      // RInt is a single 32-bit integer channel; enableRandomWrite lets the compute kernel write
      // the texture.
      outsideTexture = new RenderTexture(source.width, source.height, 0, RenderTextureFormat.RInt, RenderTextureReadWrite.Linear);
      outsideTexture.enableRandomWrite = true;
      outsideTexture.name = "SdfFromTexture outsideTexture";
      outsideTexture.Create();

      insideTexture = new RenderTexture(source.width, source.height, 0, RenderTextureFormat.RInt, RenderTextureReadWrite.Linear);
      insideTexture.enableRandomWrite = true;
      insideTexture.name = "SdfFromTexture insideTexture";
      insideTexture.Create();

      result = new RenderTexture(source.width, source.height, 0, RenderTextureFormat.ARGB64, RenderTextureReadWrite.Linear);
      result.enableRandomWrite = true;
      result.name = "SdfFromTexture result";
      result.Create();
    }

    /// <summary>
    /// Values below 1 are raised to 1, so at least three dispatches always run.
    /// </summary>
    public void Update(int maxSteps = 8)
    {
      maxSteps = Mathf.Max(maxSteps, 1);

      // We will be moving from the source texture, pulsing in 'maxStep' sized increments, up to one texel
      compute.SetInt(prop_MaxSteps, maxSteps);
      compute.SetTexture(kernelIndex: 0, prop_SourceTexture, source);
      compute.SetTexture(kernelIndex: 0, prop_OutsideTexture, outsideTexture);
      compute.SetTexture(kernelIndex: 0, prop_InsideTexture, insideTexture);
      compute.SetTexture(kernelIndex: 0, prop_ResultTexture, result);
      compute.SetVector(prop_Size, size);

      // Runs from -1 to maxSteps inclusive, so maxSteps 8 gives 10 dispatches, each seeing a
      // different _Step value.
      for (int step = -1; step <= maxSteps; step++)
      {
        compute.SetInt(prop_Step, step);
        compute.Dispatch(kernelIndex: 0, threadGroups.x, threadGroups.y, threadGroupsZ: 1);
      }
    }

    /// <summary>
    /// Each texture is released on the GPU before its object is destroyed.
    /// </summary>
    public void Dispose()
    {
      if (result != null)
      {
        result.Release();
        SedimentUtil.DestroyObjectAppropriately(result);
      }
      if (outsideTexture != null)
      {
        outsideTexture.Release();
        SedimentUtil.DestroyObjectAppropriately(outsideTexture);
      }
      if (insideTexture != null)
      {
        insideTexture.Release();
        SedimentUtil.DestroyObjectAppropriately(insideTexture);
      }
    }
  }
} // Namespace

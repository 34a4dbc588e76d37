// Stand-in for UnityEngine.Rendering's pipeline types (part of the Unity stand-in, not the engine):
// RenderPipelineManager's camera event, the render context, render state and the draw-call enums.
using System;

namespace UnityEngine.Rendering
{
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        internal static void BeginCameraRendering(ScriptableRenderContext context, Camera camera) =>
            beginCameraRendering?.Invoke(context, camera);
    }

    // Nothing is submitted anywhere: the context only carries the rendering call to its listeners.
    public struct ScriptableRenderContext
    {
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2
    }

    public enum LightProbeUsage
    {
        BlendProbes = 1
    }

    [Flags]
    public enum ClearFlag
    {
        None = 0,
        All = 7
    }

    [Flags]
    public enum RenderStateMask
    {
        Nothing = 0,
        Depth = 4
    }

    public enum CompareFunction
    {
        Less = 2,
        LessEqual = 4
    }

    public struct DepthState
    {
        public DepthState(bool writeEnabled = true, CompareFunction compareFunction = CompareFunction.Less)
        {
            this.writeEnabled = writeEnabled;
            this.compareFunction = compareFunction;
        }

        public bool writeEnabled { get; set; }
        public CompareFunction compareFunction { get; set; }
    }

    public struct RenderStateBlock
    {
        public RenderStateBlock(RenderStateMask mask)
        {
            this.mask = mask;
            depthState = new DepthState(true, CompareFunction.Less);
        }

        public RenderStateMask mask { get; set; }
        public DepthState depthState { get; set; }
    }

    public static class CoreUtils
    {
        // The depth buffer and the clear are left out: the stand-in's command buffers only track colour targets.
        public static void SetRenderTarget(CommandBuffer cmd, RenderTargetIdentifier colorBuffer, RenderTargetIdentifier depthBuffer, ClearFlag clearFlag = ClearFlag.None)
        {
            cmd.SetRenderTarget(colorBuffer);
        }
    }
}

// Imported by the package without any of its members being used.
namespace UnityEngine.Rendering.RenderGraphModule
{
    public sealed class RenderGraph
    {
        RenderGraph() { }
    }
}

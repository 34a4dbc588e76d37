// Stand-in for HDRP's custom passes (part of the Unity stand-in, not the engine): CustomPassVolume holds
// CustomPass objects that Camera.Render() runs; the drawing helpers they call draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.HighDefinition
{
    /// <summary>
    /// Camera.Render hands one CustomPassContext to every enabled pass of each active volume, and a
    /// pass calls Setup once before its first Execute and Cleanup, if Setup ran, when its volume is
    /// destroyed; unlike HDRP, no injection point or local volume bounds limits which stage or
    /// camera runs a volume's passes.
    /// </summary>
    public sealed class HDCamera
    {
        public readonly Camera camera;

        internal HDCamera(Camera camera)
        {
            this.camera = camera;
        }
    }

    public struct CustomPassContext
    {
        public readonly ScriptableRenderContext renderContext;
        public readonly CommandBuffer cmd;
        public readonly HDCamera hdCamera;

        internal CustomPassContext(ScriptableRenderContext renderContext, CommandBuffer cmd, HDCamera hdCamera)
        {
            this.renderContext = renderContext;
            this.cmd = cmd;
            this.hdCamera = hdCamera;
        }
    }

    [Serializable]
    public abstract class CustomPass
    {
        public enum RenderQueueType
        {
            OpaqueNoAlphaTest = 0
        }

        bool m_IsSetup;

        public string name = "Custom Pass";
        public bool enabled = true;

        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd) { }
        protected virtual void Execute(CustomPassContext ctx) { }
        protected virtual void Cleanup() { }

        // Setup runs once, before the first Execute.
        internal void Run(CustomPassContext ctx)
        {
            if (!m_IsSetup)
            {
                m_IsSetup = true;
                Setup(ctx.renderContext, ctx.cmd);
            }
            Execute(ctx);
        }

        internal void Release()
        {
            if (!m_IsSetup) return;
            m_IsSetup = false;
            Cleanup();
        }
    }

    [ExecuteAlways]
    public class CustomPassVolume : MonoBehaviour
    {
        public List<CustomPass> customPasses = new List<CustomPass>();

        public CustomPass AddPassOfType<T>() where T : CustomPass => AddPassOfType(typeof(T));

        public CustomPass AddPassOfType(Type passType)
        {
            var pass = (CustomPass)Activator.CreateInstance(passType, true);
            customPasses.Add(pass);
            return pass;
        }

        internal void Execute(CustomPassContext ctx)
        {
            foreach (var pass in customPasses.ToArray())
            {
                if (pass != null && pass.enabled) pass.Run(ctx);
            }
        }

        void OnDestroy()
        {
            foreach (var pass in customPasses) pass?.Release();
        }
    }

    public static class CustomPassUtils
    {
        public static void RenderFromCamera(in CustomPassContext ctx, Camera view, LayerMask layerMask, CustomPass.RenderQueueType renderQueueFilter,
            Material overrideMaterial, int overrideMaterialIndex, RenderStateBlock overrideRenderState)
        {
        }
    }
}

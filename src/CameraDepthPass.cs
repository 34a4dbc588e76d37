/*
 * An HDRP custom pass that acts only while its baking camera is rendering. It clears the target
 * texture's colour and depth, then redraws that camera's opaque, non-alpha-tested objects with a
 * material loaded from Resources, so the material's pass output lands in colour.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

class CameraDepthPass : CustomPass {
    public Camera bakingCamera;
    public RenderTexture texture;

    Material normalAndDepthMaterial;

    protected override void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd) {
        // Loaded once at setup; if the resource is missing the field stays null and Execute
        // returns early every frame.
        normalAndDepthMaterial = Resources.Load("NormalAndDepth", typeof(Material)) as Material;
    }

    protected override void Execute(CustomPassContext ctx) {
        if (texture == null || normalAndDepthMaterial == null) return;

        // Only bake from the specific camera that corresponds to our baking camera
        if (bakingCamera == null || ctx.hdCamera.camera != bakingCamera) return;

        // Depth testing with LessEqual keeps the nearest surface where objects overlap in the
        // override render.
        var stateBlock = new RenderStateBlock(RenderStateMask.Depth)
        {
            depthState = new DepthState(true, CompareFunction.LessEqual)
        };

        CoreUtils.SetRenderTarget(ctx.cmd, texture, texture.depthBuffer, clearFlag: ClearFlag.All);
        CustomPassUtils.RenderFromCamera(ctx, bakingCamera, bakingCamera.cullingMask, CustomPass.RenderQueueType.OpaqueNoAlphaTest, normalAndDepthMaterial, normalAndDepthMaterial.FindPass("NormalAndDepthToColorPass"), stateBlock);
    }
}

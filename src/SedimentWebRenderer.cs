/*
 * Draws a sediment web as instanced meshes plus a surface, and derives a softened boundary mask
 * for both. Each frame, UpdateBoundaryTexture thresholds the web's node data texture into a
 * texture twice the grid size, then blurs it over three rounds of two passes. Update hands that
 * mask, the data texture and the web sizes to the instanced draw and to the surface material.
 * OnEnable and OnDisable own the textures and the transform buffer. BuildSurfaceMesh is a separate
 * call that writes the surface grid mesh.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia
{
    /// <summary>
    /// Runs in edit mode too. Its Update comes after scripts with a lower execution order, such as
    /// default-order ones at 0.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(101)]
    public class SedimentWebRenderer : MonoBehaviour
    {
        public float spacing = 0.9f;

        public Mesh mesh;
        public Material material;

        [HideInInspector]
        public SedimentWeb sedimentWeb;

        MeshRenderer surfaceRenderer;

        // Blur shader + sizes
        ComputeShader blurCompute, thresholdCompute;

        /// <summary>
        /// Ping-pong pair for the blur; once UpdateBoundaryTexture returns, the finished mask is in
        /// currentBoundaryTexture.
        /// </summary>
        RenderTexture currentBoundaryTexture;
        RenderTexture lastBoundaryTexture;

        Vector2Int dataTextureSize;
        Vector2Int boundaryTextureSize;

        /// <summary>
        /// One matrix per instance; drawing is skipped while this is null or empty.
        /// </summary>
        [HideInInspector]
        public float4x4[] transforms;

        MaterialPropertyBlock materialProps;
        ComputeBuffer transformBuffer;

        [HideInInspector]
        public Mesh debugMesh;
        public Material debugMaterial;
        MaterialPropertyBlock debugMaterialProps;

        public bool debug;
        public bool disableDraw;

        /// <summary>
        /// If the component or its data texture is missing, setup stops early and the textures and
        /// buffer stay unset. Update checks the same condition before drawing.
        /// </summary>
        void OnEnable()
        {
            sedimentWeb = GetComponent<SedimentWeb>();
            surfaceRenderer = GetComponent<MeshRenderer>();

            if (!sedimentWeb || sedimentWeb.webNodeDataTexture == null)
                return;

            blurCompute = Resources.Load<ComputeShader>("SedimentWebBlur");
            thresholdCompute = Resources.Load<ComputeShader>("SedimentWebThreshold");

            dataTextureSize = new Vector2Int(sedimentWeb.webNodeDataTexture.width, sedimentWeb.webNodeDataTexture.height);
            // Twice the grid extents on each axis; for example, a 64x32 grid gives a 128x64 mask.
            boundaryTextureSize = sedimentWeb.gridExtents * 2;

            currentBoundaryTexture = TextureUtil.ResizeTexture(null, boundaryTextureSize.x, boundaryTextureSize.y);
            lastBoundaryTexture = TextureUtil.ResizeTexture(null, boundaryTextureSize.x, boundaryTextureSize.y);

            materialProps = new MaterialPropertyBlock();

            // Starts with room for 10 float4x4 entries of 64 bytes each. Update passes it through
            // EnsureBufferIsValidForCount with the real instance count and keeps whatever that
            // returns.
            transformBuffer = new ComputeBuffer(10, sizeof(float) * 4 * 4);

            debugMaterialProps = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Both release calls are guarded because OnEnable can return before creating these
        /// objects.
        /// </summary>
        void OnDisable()
        {
            transformBuffer?.Release();

            if (currentBoundaryTexture)
                SedimentUtil.DestroyObjectAppropriately(currentBoundaryTexture);
            if (lastBoundaryTexture)
                SedimentUtil.DestroyObjectAppropriately(lastBoundaryTexture);
        }

        // Update is called once per frame
        void Update()
        {
            if (!sedimentWeb || sedimentWeb.webNodeDataTexture == null)
                return;

            // The mask is recomputed every frame before any draw, so both draws see this frame's
            // mask.
            UpdateBoundaryTexture();

            if (debug && currentBoundaryTexture != null)
            {
                debugMaterialProps.SetTexture("_UnlitColorMap", currentBoundaryTexture);
                // Draws the mask on debugMesh with this object's transform, without shadows or
                // light probes.
                Graphics.DrawMesh(debugMesh, transform.localToWorldMatrix, debugMaterial, 0, null, 0, debugMaterialProps, false, false, false);
            }

            if (!disableDraw && transforms != null && transforms.Length > 0)
            {
                // Fixed 100-unit cube around the object, used for culling the instanced draw; the
                // instance matrices do not widen it.
                Bounds bounds = new Bounds(transform.position, Vector3.one * 100);

                transformBuffer = TextureUtil.EnsureBufferIsValidForCount<float4x4>(transformBuffer, transforms.Length);
                transformBuffer.SetData(transforms);

                materialProps.SetBuffer("_TransformBuffer", transformBuffer);
                materialProps.SetMatrix("_LocalToWorld", transform.localToWorldMatrix);
                materialProps.SetMatrix("_WorldToLocal", transform.worldToLocalMatrix);

                materialProps.SetTexture("_BoundaryTexture", currentBoundaryTexture);
                materialProps.SetTexture("_WebNodeDataTexture", sedimentWeb.webNodeDataTexture);

                materialProps.SetVector("_BoundaryTextureSize",(Vector2)boundaryTextureSize);
                // Grid extents scaled by edgeLength; for example, 64x32 nodes at 0.5 gives 32x16.
                materialProps.SetVector("_GridExtents", (Vector2)sedimentWeb.gridExtents * sedimentWeb.edgeLength);
                materialProps.SetFloat("_Spacing", spacing);
                // The same maxHeight is sent with both signs, as _HeightOffset and
                // _HeightfieldOffset.
                materialProps.SetFloat("_HeightOffset", sedimentWeb.maxHeight);
                materialProps.SetFloat("_HeightfieldOffset", -sedimentWeb.maxHeight);
                // Draws one instance per transforms entry, casting and receiving shadows, with
                // blended light probes.
                Graphics.DrawMeshInstancedProcedural(mesh, 0, material, bounds, transforms.Length, materialProps,
                    UnityEngine.Rendering.ShadowCastingMode.On, true, 0, null, UnityEngine.Rendering.LightProbeUsage.BlendProbes, null);
            }

            // Update surface material as well
            if (surfaceRenderer)
            {
                // sharedMaterial is the material asset itself, so every renderer using it receives
                // these textures.
                surfaceRenderer.sharedMaterial.SetTexture("_BoundaryTexture", currentBoundaryTexture);
                surfaceRenderer.sharedMaterial.SetTexture("_WebNodeDataTexture", sedimentWeb.webNodeDataTexture);
            }
        }

        /// <summary>
        /// The threshold pass fills currentBoundaryTexture from the data texture. Each of three
        /// rounds then blurs horizontally into lastBoundaryTexture and vertically back, so the
        /// result ends in currentBoundaryTexture.
        /// </summary>
        void UpdateBoundaryTexture()
        {
            // Threshold from texture into blurshader targeted texture
            thresholdCompute.SetTexture(0, "_TextureIn", sedimentWeb.webNodeDataTexture);
            thresholdCompute.SetTexture(0, "_TextureOut", currentBoundaryTexture);
            thresholdCompute.SetVector("_TextureInResolution", (Vector2)dataTextureSize);
            thresholdCompute.SetVector("_TextureOutResolution", (Vector2)boundaryTextureSize);
            // Group counts equal the output size in texels on each axis.
            thresholdCompute.Dispatch(0, boundaryTextureSize.x, boundaryTextureSize.y, 1);

            // Run guassian blur horizontal then vertical

            blurCompute.SetVector("_TextureResolution", (Vector2)boundaryTextureSize);

            // i runs from 0 to 2 inclusive, giving three horizontal-plus-vertical rounds.
            for (int i = 0; i <= 2; ++i)
            {
                // Each pass writes to the other texture, because reading and writing one texture
                // in the same dispatch would mix blurred and unblurred texels.
                blurCompute.SetVector("_Direction", new Vector2(1.0f, 0.0f));
                blurCompute.SetTexture(0, "_TextureIn", currentBoundaryTexture);
                blurCompute.SetTexture(0, "_TextureOut", lastBoundaryTexture);
                blurCompute.Dispatch(0, boundaryTextureSize.x, boundaryTextureSize.y, 1);

                blurCompute.SetVector("_Direction", new Vector2(0.0f, 1.0f));
                blurCompute.SetTexture(0, "_TextureIn", lastBoundaryTexture);
                blurCompute.SetTexture(0, "_TextureOut", currentBoundaryTexture);
                blurCompute.Dispatch(0, boundaryTextureSize.x, boundaryTextureSize.y, 1);
            }
        }

        // Builds a quad grid mesh of the Web’s dimensions
        public void BuildSurfaceMesh()
        {
            // Reuses or creates the filter's shared mesh, then emits two triangles per grid cell
            // from the web's static node positions, with six unshared vertices per cell and flat
            // up normals. The last row and column have no cell of their own, so a 4x3 grid gives
            // 3x2 cells, 36 vertices and 36 indices. sedimentWeb must already be set, as OnEnable
            // does.
            MeshFilter meshFilter = GetComponent<MeshFilter>();

            if (meshFilter == null)
            {
                return;
            }

            Mesh surfaceMesh = meshFilter.sharedMesh;

            if (surfaceMesh == null)
            {
                surfaceMesh = new Mesh();
                surfaceMesh.name = gameObject.name + " (Sediment Web Surface Mesh)";
                meshFilter.sharedMesh = surfaceMesh;
            }

            surfaceMesh.Clear();

            // Build initial mesh

            var vertices = new System.Collections.Generic.List<Vector3>(sedimentWeb.nodeCount);

            var normals = new System.Collections.Generic.List<Vector3>(sedimentWeb.nodeCount);
            var indices = new System.Collections.Generic.List<int>();

            var uvs = new System.Collections.Generic.List<Vector2>(sedimentWeb.nodeCount * 3);
            var uv2s = new System.Collections.Generic.List<Vector2>(sedimentWeb.nodeCount * 3);

            for (int y = 0; y < sedimentWeb.gridExtents.y; ++y)
            {
                // Row start in a row-major layout; for example, with a width of 4, row 2 starts at
                // node 8.
                int yCell = y * sedimentWeb.gridExtents.x;

                for (int x = 0; x < sedimentWeb.gridExtents.x; ++x)
                {
                    var nodeStaticState = sedimentWeb.GetNodeStaticState(yCell + x);

                    // Add current grid quad to the vertices array, start with the current position that we can calculate
                    // Then below calculate the next two points on the grid in this account
                    if (x < sedimentWeb.gridExtents.x - 1 && y < sedimentWeb.gridExtents.y - 1)
                    {
                        // Emits the triangle (node, up, right), then (up, up-right, right) below;
                        // the matching corner order keeps both triangles wound the same way.
                        vertices.Add(nodeStaticState.localPosition);
                        normals.Add(Vector3.up);
                        uvs.Add(sedimentWeb.CalcRepeatingUVCoordinateForNode(nodeStaticState));
                        uv2s.Add(sedimentWeb.CalcNormalisedUVCoordinateForNode(nodeStaticState));
                        indices.Add(vertices.Count - 1);

                        // Neighbours are looked up by grid position, and the edge check above
                        // keeps them inside the grid.
                        var nodeStaticStateUp = sedimentWeb.GetNodeStaticState(SedimentWeb.GridPositionToIndex(nodeStaticState.gridPosition + Vector2Int.up, sedimentWeb.gridExtents));
                        vertices.Add(nodeStaticStateUp.localPosition);
                        normals.Add(Vector3.up);
                        uvs.Add(sedimentWeb.CalcRepeatingUVCoordinateForNode(nodeStaticStateUp));
                        uv2s.Add(sedimentWeb.CalcNormalisedUVCoordinateForNode(nodeStaticStateUp));
                        indices.Add(vertices.Count - 1);

                        var nodeStaticStateRight = sedimentWeb.GetNodeStaticState(SedimentWeb.GridPositionToIndex(nodeStaticState.gridPosition + Vector2Int.right, sedimentWeb.gridExtents));
                        vertices.Add(nodeStaticStateRight.localPosition);
                        normals.Add(Vector3.up);
                        uvs.Add(sedimentWeb.CalcRepeatingUVCoordinateForNode(nodeStaticStateRight));
                        uv2s.Add(sedimentWeb.CalcNormalisedUVCoordinateForNode(nodeStaticStateRight));
                        indices.Add(vertices.Count - 1);

                        vertices.Add(nodeStaticStateUp.localPosition);
                        normals.Add(Vector3.up);
                        uvs.Add(sedimentWeb.CalcRepeatingUVCoordinateForNode(nodeStaticStateUp));
                        uv2s.Add(sedimentWeb.CalcNormalisedUVCoordinateForNode(nodeStaticStateUp));
                        indices.Add(vertices.Count - 1);

                        var nodeStaticStateUpRight = sedimentWeb.GetNodeStaticState(SedimentWeb.GridPositionToIndex(nodeStaticState.gridPosition + Vector2Int.one, sedimentWeb.gridExtents));
                        vertices.Add(nodeStaticStateUpRight.localPosition);
                        normals.Add(Vector3.up);
                        uvs.Add(sedimentWeb.CalcRepeatingUVCoordinateForNode(nodeStaticStateUpRight));
                        uv2s.Add(sedimentWeb.CalcNormalisedUVCoordinateForNode(nodeStaticStateUpRight));
                        indices.Add(vertices.Count - 1);

                        vertices.Add(nodeStaticStateRight.localPosition);
                        normals.Add(Vector3.up);
                        uvs.Add(sedimentWeb.CalcRepeatingUVCoordinateForNode(nodeStaticStateRight));
                        uv2s.Add(sedimentWeb.CalcNormalisedUVCoordinateForNode(nodeStaticStateRight));
                        indices.Add(vertices.Count - 1);
                    }

                    surfaceMesh.vertices = vertices.ToArray();
                    surfaceMesh.normals = normals.ToArray();
                    surfaceMesh.triangles = indices.ToArray();

                    // Channel 0 receives the normalised coordinates and channel 1 the repeating
                    // ones.
                    surfaceMesh.SetUVs(0, uv2s.ToArray());
                    surfaceMesh.SetUVs(1, uvs.ToArray());
                }
            }
        }
    }
}

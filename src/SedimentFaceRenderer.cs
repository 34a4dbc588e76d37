/*
 * Turns one sediment face into procedurally drawn slats and edge pieces. PrepareDraw runs a Burst
 * job that searches a padded box of triangular grid cells and keeps those whose centers lie inside
 * or near the face outline, recording each kept cell's transform, inverse and cell data. While the
 * job runs, PrepareDraw loads the effector, face and grid settings into a shared
 * MaterialPropertyBlock and into the SlatTransforms compute shader. Once the job finishes, the
 * results go into compute buffers, kernel 0 is dispatched over patchCount × slatsPerPatch slats,
 * and canDraw is set. Draw then issues two DrawProcedural calls that share the property block, so
 * PrepareDraw must run first each frame. Dispose releases the native lists and buffers.
 */
using System;
using System.Linq;
using Unity.Burst;
using Unity.Collections;
using Unity.IO.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using float2 = Unity.Mathematics.float2;
using float3 = Unity.Mathematics.float3;
using float4 = Unity.Mathematics.float4;

namespace Brivatia {
    public class SedimentFaceRenderer {
        
        #region parameters

        /// <summary>
        /// Property IDs are resolved once, and the same IDs are used on both the property block and
        /// the compute shader, so each name must match the property the receiving shader declares.
        /// </summary>
        private static readonly int spEffectorGeoTransforms = Shader.PropertyToID("_EffectorGeoTransforms");
        private static readonly int spEffectorGeoProps = Shader.PropertyToID("_EffectorGeoProps");
        private static readonly int spEffectorGeoCount = Shader.PropertyToID("_EffectorGeoCount");
        private static readonly int spEffectorSpin = Shader.PropertyToID("_EffectorSpin");
        private static readonly int spEffectorExplode = Shader.PropertyToID("_EffectorExplode");
        private static readonly int spEffectorShrink = Shader.PropertyToID("_EffectorShrink");
        private static readonly int spEffectorSlide = Shader.PropertyToID("_EffectorSlide");
        private static readonly int spEffectorVolume = Shader.PropertyToID("_EffectorVolume");
        private static readonly int spEffectorBlending = Shader.PropertyToID("_EffectorBlending");
        private static readonly int spElapsed = Shader.PropertyToID("_Elapsed");
        private static readonly int spWobbleFrequency = Shader.PropertyToID("_WobbleFrequency");
        private static readonly int spWobbleSpeed = Shader.PropertyToID("_WobbleSpeed");
        private static readonly int spWobbleAmplitude = Shader.PropertyToID("_WobbleAmplitude");
        private static readonly int spFaceSeed = Shader.PropertyToID("_FaceSeed");
        private static readonly int spQuantizeSteps = Shader.PropertyToID("_QuantizeSteps");
        private static readonly int spQuantizeHardness = Shader.PropertyToID("_QuantizeHardness");
        private static readonly int spMaxSlatScale = Shader.PropertyToID("_MaxSlatScale");
        private static readonly int spLocalToWorld = Shader.PropertyToID("_LocalToWorld");
        private static readonly int spWorldToLocal = Shader.PropertyToID("_WorldToLocal");
        private static readonly int spFaceVerts = Shader.PropertyToID("_FaceVerts");
        private static readonly int spUvCoords = Shader.PropertyToID("_UvCoords");
        private static readonly int spClippingPlanes = Shader.PropertyToID("_ClippingPlanes");
        private static readonly int spFaceVertCount = Shader.PropertyToID("_FaceVertCount");
        private static readonly int spFaceTransform = Shader.PropertyToID("_FaceTransform");
        private static readonly int spFaceTransformInverse = Shader.PropertyToID("_FaceTransformInverse");
        private static readonly int spFaceFlipped = Shader.PropertyToID("_FaceFlipped");
        private static readonly int spSlatCount = Shader.PropertyToID("_SlatCount");
        private static readonly int spSlatSize = Shader.PropertyToID("_SlatSize");
        private static readonly int spSlatSubdivisionsX = Shader.PropertyToID("_SlatSubdivisionsX");
        private static readonly int spSlatSubdivisionsY = Shader.PropertyToID("_SlatSubdivisionsY");
        private static readonly int spEdgeSubdivisionsX = Shader.PropertyToID("_EdgeSubdivisionsX");
        private static readonly int spEdgeSubdivisionsY = Shader.PropertyToID("_EdgeSubdivisionsY");
        private static readonly int spMiterMargin = Shader.PropertyToID("_MiterMargin");
        private static readonly int spDepthScale = Shader.PropertyToID("_DepthScale");
        private static readonly int spSlatAngle = Shader.PropertyToID("_SlatAngle");
        private static readonly int spSlatAngleVariation = Shader.PropertyToID("_SlatAngleVariation");

        /// <summary>
        /// One block carries every per-face value for both the slat draw and the edge draw, so
        /// anything set here reaches both materials.
        /// </summary>
        private readonly MaterialPropertyBlock props = new MaterialPropertyBlock();

        private static readonly int spTransformBuffer = Shader.PropertyToID("_TransformBuffer");
        private static readonly int spInverseTransformBuffer = Shader.PropertyToID("_InverseTransformBuffer");
        private static readonly int spPatchDataBuffer = Shader.PropertyToID("_PatchDataBuffer");
        private static readonly int spSlatTransformBuffer = Shader.PropertyToID("_SlatTransformBuffer");
        private static readonly int spInverseSlatTransformBuffer = Shader.PropertyToID("_InverseSlatTransformBuffer");
        private static readonly int spAllSlatCount = Shader.PropertyToID("_AllSlatCount");

        /// <summary>
        /// GPU copies of the job output: the patch buffers hold one entry per patch, and the slat
        /// pair holds one per slat (patchCount × slatsPerPatch). Each field is replaced by whatever
        /// EnsureBufferIsValidForCount returns, so all bindings are redone after that call.
        /// </summary>
        public ComputeBuffer patchTransformBuffer;
        private ComputeBuffer inversePatchTransformBuffer;
        public ComputeBuffer patchDataBuffer;
        public ComputeBuffer slatTransformBuffer;
        private ComputeBuffer inverseSlatTransformBuffer;
        /// <summary>
        /// Set by PrepareDraw; Draw multiplies them to size its draw calls.
        /// </summary>
        public int slatsPerPatch;
        public int patchCount;

        /// <summary>
        /// Persistent lists reused every frame. They are cleared before the job is scheduled and
        /// appended to by it, so nothing else may touch them until patchJobHandle completes.
        /// </summary>
        private readonly NativeList<float4x4> nvCachedPatchTransforms = new(cacheInitialSize, Allocator.Persistent);
        private readonly NativeList<float4x4> nvCachedPatchTransformsInverse = new(cacheInitialSize, Allocator.Persistent);
        private readonly NativeList<float3> nvCachedPatchData = new(cacheInitialSize, Allocator.Persistent);

        /// <summary>
        /// Handle of the last scheduled job; it is completed before the lists are cleared, read or
        /// disposed.
        /// </summary>
        private JobHandle patchJobHandle;
        
        private ComputeShader compute;
        /// <summary>
        /// Random value picked once per renderer and sent as _FaceSeed, so each face gets its own
        /// seed, and that seed stays fixed across frames.
        /// </summary>
        private float seed;

        private int slatSubdivisionsX;
        private int slatSubdivisionsY;
        private int edgeSubdivisionsX;
        private int edgeSubdivisionsY;

        private Material slatMaterial;
        private Material edgeMaterial;
        /// <summary>
        /// Total slat count and culling bounds from the last PrepareDraw that got past the scale
        /// checks.
        /// </summary>
        private int allSlatCount;
        private Bounds bounds;

        /// <summary>
        /// Set true only once a PrepareDraw reaches the dispatch; set false when the grid scale or
        /// the slat size is too small.
        /// </summary>
        private bool canDraw;
        
        #endregion
        
        #region lifecycle
        
        /// <summary>
        /// Starting capacity of the native lists and element count of the first compute buffers.
        /// </summary>
        private const int cacheInitialSize = 64;

        /// <summary>
        /// Creates the five compute buffers at the starting size and loads the SlatTransforms
        /// compute shader. Resources.Load returns the same asset to every renderer, so each
        /// PrepareDraw sets all compute parameters and buffers again right before its own dispatch.
        /// </summary>
        public SedimentFaceRenderer() {
            patchTransformBuffer = TextureUtil.EnsureBufferIsValidForCount<Matrix4x4>(patchTransformBuffer, cacheInitialSize);
            inversePatchTransformBuffer = TextureUtil.EnsureBufferIsValidForCount<Matrix4x4>(inversePatchTransformBuffer, cacheInitialSize);
            patchDataBuffer = TextureUtil.EnsureBufferIsValidForCount<Vector3>(patchDataBuffer, cacheInitialSize);
            slatTransformBuffer = TextureUtil.EnsureBufferIsValidForCount<Matrix4x4>(slatTransformBuffer, cacheInitialSize);
            inverseSlatTransformBuffer = TextureUtil.EnsureBufferIsValidForCount<Matrix4x4>(inverseSlatTransformBuffer, cacheInitialSize);

            compute = Resources.Load<ComputeShader>("SlatTransforms");
            seed = UnityEngine.Random.value;
        }

        /// <summary>
        /// Completes the job first, because it may still be writing into the native lists that are
        /// disposed next.
        /// </summary>
        public void Dispose() {
            patchJobHandle.Complete();
            nvCachedPatchData.Dispose();
            nvCachedPatchTransformsInverse.Dispose();
            nvCachedPatchTransforms.Dispose();
            
            patchTransformBuffer?.Dispose();
            inversePatchTransformBuffer?.Dispose();
            patchDataBuffer?.Dispose();
            slatTransformBuffer?.Dispose();
            inverseSlatTransformBuffer?.Dispose();
        }
        
        #endregion
        
        #region draw
        
        /// <summary>
        /// Builds everything one frame of this face needs. A grid scale below 0.1 or a slat size
        /// below 0.01 disables drawing and returns at once. Otherwise the patch job runs while the
        /// property block, compute parameters and bounds are filled in; then its output is uploaded
        /// and kernel 0 computes the per-slat transforms. Subdivision counts below 1 are raised to
        /// 1.
        /// </summary>
        public void PrepareDraw(Matrix4x4 transform, SedimentFace face, SedimentGrid grid, float miterMargin, SedimentEffector effector, Material slatMaterial, Material edgeMaterial, int slatSubdivisionsX = 1, int slatSubdivisionsY = 1, int edgeSubdivisionsX = 1, int edgeSubdivisionsY = 1) {
            // A job from the previous call may still own the lists that are cleared below.
            patchJobHandle.Complete();
            // Only the x component of the lossy scale is used, so the grid is treated as uniformly
            // scaled.
            var gridScale = grid.transform.lossyScale.x;
            if (gridScale < 0.1f || grid.slatSize < 0.01f) {
                canDraw = false;
                return;
            }
            
            this.slatSubdivisionsX = Mathf.Max(slatSubdivisionsX, 1);
            this.slatSubdivisionsY = Mathf.Max(slatSubdivisionsY, 1);
            this.edgeSubdivisionsX = Mathf.Max(edgeSubdivisionsX, 1);
            this.edgeSubdivisionsY = Mathf.Max(edgeSubdivisionsY, 1);

            this.slatMaterial = slatMaterial;
            this.edgeMaterial = edgeMaterial;

            nvCachedPatchTransforms.Clear();
            nvCachedPatchTransformsInverse.Clear();
            nvCachedPatchData.Clear();
            
            // The job reads only the first four face UVs, packed as the columns of a float4x4.
            // face.uvs therefore needs at least four entries, and VertCount at most four.
            var jobData = new PatchPositionsJob {
                GridTransform = grid.transform,
                GridScale = gridScale,
                MiterMargin = miterMargin,
                UVs = new float4x4(face.uvs[0], face.uvs[1], face.uvs[2], face.uvs[3]),
                VertCount = face.vertCount,
                // Outputs
                Transforms = nvCachedPatchTransforms,
                TransformsInverse = nvCachedPatchTransformsInverse,
                PatchData = nvCachedPatchData
            };
            // Scheduled without dependencies; the work below does not touch the lists, so it
            // overlaps the job.
            patchJobHandle = jobData.Schedule();

            // Together these give twice the circumradius of a unit-side equilateral triangle (2/√3
            // ≈ 1.1547), the circumcircle's diameter; the job's own constantCircumRadius is half
            // of this.
            const float constantSqrt3 = 1.732050807568877f;
            const float constantCircumRadius = constantSqrt3 / 3f * 2;
            // Slats per patch is that diameter divided by the slat size, rounded up. A slat size
            // of 0.15 gives 1.1547 / 0.15 ≈ 7.7, so 8 slats; the 0.01 floor above caps the count
            // at 116.
            this.slatsPerPatch = Mathf.Max(1, Mathf.CeilToInt(constantCircumRadius / grid.slatSize));

            // Many effector and face values go both to the property block here and to the compute
            // shader below; a parameter either side reads must be set on that side.
            this.props.SetFloat(spEffectorSpin, effector.spin);
            this.props.SetFloat(spEffectorExplode, effector.explode);
            this.props.SetFloat(spEffectorShrink, effector.shrink);
            this.props.SetVector(spEffectorSlide, effector.slide);
            this.props.SetFloat(spEffectorVolume, effector.volume);
            this.props.SetMatrixArray(spEffectorGeoTransforms, effector.transforms);
            this.props.SetVectorArray(spEffectorGeoProps, effector.props);
            this.props.SetInt(spEffectorGeoCount, effector.count);
            this.props.SetInt(spEffectorBlending, (int)effector.blending);
            this.props.SetFloat(spElapsed, Time.time);
            this.props.SetFloat(spWobbleFrequency, effector.wobbleFrequency);
            this.props.SetFloat(spWobbleSpeed, effector.wobbleSpeed);
            this.props.SetFloat(spWobbleAmplitude, effector.wobbleAmplitude);
            this.props.SetFloat(spFaceSeed, this.seed);
            this.props.SetFloat(spQuantizeSteps, effector.quantizeSteps);
            this.props.SetFloat(spQuantizeHardness, effector.quantizeHardness);
            this.props.SetFloat(spMaxSlatScale, 2.0f);

            this.props.SetMatrix(spLocalToWorld, transform);
            // The inverse is computed on the CPU here; the compute side receives only the forward
            // matrix.
            this.props.SetMatrix(spWorldToLocal, transform.inverse);
            this.props.SetVectorArray(spFaceVerts, face.verts);
            this.props.SetVectorArray(spUvCoords, face.uvs);
            this.props.SetVectorArray(spClippingPlanes, face.clippingPlanes);
            this.props.SetInt(spFaceVertCount, face.vertCount);
            this.props.SetMatrix(spFaceTransform, face.transform);
            this.props.SetMatrix(spFaceTransformInverse, face.inverseTransform);
            this.props.SetInt(spFaceFlipped, face.flipped);
            this.props.SetInt(spSlatSubdivisionsX, this.slatSubdivisionsX);
            this.props.SetInt(spSlatSubdivisionsY, this.slatSubdivisionsY);
            this.props.SetInt(spEdgeSubdivisionsX, this.edgeSubdivisionsX);
            this.props.SetInt(spEdgeSubdivisionsY, this.edgeSubdivisionsY);
            this.props.SetFloat(spMiterMargin, miterMargin);
            this.props.SetFloat(spDepthScale, grid.depthScale);
            this.props.SetInt(spSlatCount, slatsPerPatch);
            this.props.SetFloat(spSlatSize, grid.slatSize);

            // Unlike the materials, the compute side also gets the slat angle and its variation.
            // It does not get the clipping planes, the flip state, the subdivision counts or the
            // miter margin.
            compute.SetFloat(spEffectorSpin, effector.spin);
            compute.SetFloat(spEffectorExplode, effector.explode);
            compute.SetFloat(spEffectorShrink, effector.shrink);
            compute.SetVector(spEffectorSlide, effector.slide);
            compute.SetFloat(spEffectorVolume, effector.volume);
            compute.SetMatrixArray(spEffectorGeoTransforms, effector.transforms);
            compute.SetVectorArray(spEffectorGeoProps, effector.props);
            compute.SetInt(spEffectorGeoCount, effector.count);
            compute.SetInt(spEffectorBlending, (int)effector.blending);
            compute.SetFloat(spElapsed, Time.time);
            compute.SetFloat(spWobbleFrequency, effector.wobbleFrequency);
            compute.SetFloat(spWobbleSpeed, effector.wobbleSpeed);
            compute.SetFloat(spWobbleAmplitude, effector.wobbleAmplitude);
            compute.SetFloat(spFaceSeed, this.seed);
            compute.SetFloat(spQuantizeSteps, effector.quantizeSteps);
            compute.SetFloat(spQuantizeHardness, effector.quantizeHardness);
            compute.SetFloat(spMaxSlatScale, 2.0f);

            compute.SetMatrix(spLocalToWorld, transform);
            compute.SetVectorArray(spFaceVerts, face.verts);
            compute.SetVectorArray(spUvCoords, face.uvs);
            compute.SetInt(spFaceVertCount, face.vertCount);
            compute.SetMatrix(spFaceTransform, face.transform);
            compute.SetFloat(spDepthScale, grid.depthScale);
            compute.SetFloat(spSlatAngle, grid.slatAngle);
            compute.SetFloat(spSlatAngleVariation, grid.slatAngleVariation);
            compute.SetInt(spSlatCount, this.slatsPerPatch);
            compute.SetFloat(spSlatSize, grid.slatSize);

            // Computed while the job still runs, since it depends only on the face and the
            // transforms.
            bounds = CalculateBounds(transform, face.transform, gridScale, face.verts, face.vertCount);

            // Must finish before the list lengths are read and before their arrays are uploaded.
            patchJobHandle.Complete();
            
            this.patchCount = nvCachedPatchTransforms.Length;
            // Example: 40 patches at 8 slats each give 320 slats.
            this.allSlatCount = this.patchCount * slatsPerPatch;
            
            // With no patches, no buffer is resized, uploaded or dispatched.
            if (this.patchCount == 0) {
                return;
            }

            // Buffers are ensured before any binding, because the call may hand back a new buffer,
            // and a binding to the old one would no longer match the field.
            patchTransformBuffer = TextureUtil.EnsureBufferIsValidForCount<Matrix4x4>(patchTransformBuffer, this.patchCount);
            inversePatchTransformBuffer = TextureUtil.EnsureBufferIsValidForCount<Matrix4x4>(inversePatchTransformBuffer, this.patchCount);
            patchDataBuffer = TextureUtil.EnsureBufferIsValidForCount<Vector3>(patchDataBuffer, this.patchCount);
            slatTransformBuffer = TextureUtil.EnsureBufferIsValidForCount<Matrix4x4>(slatTransformBuffer, this.allSlatCount);
            inverseSlatTransformBuffer = TextureUtil.EnsureBufferIsValidForCount<Matrix4x4>(inverseSlatTransformBuffer, this.allSlatCount);

            // Kernel 0 gets the patch transforms, the patch data and both slat buffers; the
            // inverse patch buffer is bound only for drawing.
            compute.SetBuffer(0, spTransformBuffer, patchTransformBuffer);
            compute.SetBuffer(0, spPatchDataBuffer, patchDataBuffer);
            compute.SetBuffer(0, spSlatTransformBuffer, slatTransformBuffer);
            compute.SetBuffer(0, spInverseSlatTransformBuffer, inverseSlatTransformBuffer);

            // The same slat buffers are bound to the property block, so the draws use what kernel
            // 0 leaves in them.
            props.SetBuffer(spTransformBuffer, patchTransformBuffer);
            props.SetBuffer(spInverseTransformBuffer, inversePatchTransformBuffer);
            props.SetBuffer(spPatchDataBuffer, patchDataBuffer);
            props.SetBuffer(spSlatTransformBuffer, slatTransformBuffer);
            props.SetBuffer(spInverseSlatTransformBuffer, inverseSlatTransformBuffer);

            // The upload happens after binding and before the dispatch that uses it; AsArray views
            // the list contents without copying.
            patchTransformBuffer.SetData(nvCachedPatchTransforms.AsArray());
            inversePatchTransformBuffer.SetData(nvCachedPatchTransformsInverse.AsArray());
            patchDataBuffer.SetData(nvCachedPatchData.AsArray());

            compute.SetInt(spAllSlatCount, this.allSlatCount);
            // One group per 64 slats, rounded up: 320 slats give 5 groups and 321 give 6.
            // _AllSlatCount, set just above, gives the kernel the exact total behind the rounded
            // group count.
            compute.Dispatch(0, Mathf.CeilToInt(this.allSlatCount / 64f), 1, 1);

            this.canDraw = true;
        }

        /// <summary>
        /// Issues the slat and edge draws from the state PrepareDraw left behind; nothing is drawn
        /// until a PrepareDraw has reached its dispatch.
        /// </summary>
        public void Draw() {
            if (!this.canDraw) {
                return;
            }

            // Each slat gets 8 triangles per subdivision cell plus 4 more. With 1×1 subdivisions
            // that is 12, so 320 slats make 3840 triangles.
            var slatTriangleCount = this.allSlatCount * (slatSubdivisionsX * slatSubdivisionsY * 4 * 2 + 4);
            // Each patch gets 6 triangles per edge subdivision cell; 40 patches at 2×1 give 480.
            var edgeTriangleCount = this.patchCount * edgeSubdivisionsX * edgeSubdivisionsY * 3 * 2;
            
            DrawProcedural(this.slatMaterial, this.bounds, slatTriangleCount);
            DrawProcedural(this.edgeMaterial, this.bounds, edgeTriangleCount);
        }

        /// <summary>
        /// Draws without a mesh, so the vertex count alone (three per triangle) drives the shader.
        /// No camera is passed, so the draw is not tied to one camera, and shadows are cast from
        /// both sides.
        /// </summary>
        private void DrawProcedural(Material material, Bounds bounds, int triangleCount) {
            Graphics.DrawProcedural(
                material,
                bounds,
                MeshTopology.Triangles,
                triangleCount * 3,
                1,
                null, this.props, ShadowCastingMode.TwoSided, true, 0
            );
        }

        #endregion

        /// <summary>
        /// Builds a world-space box around the face outline; each vertex goes through the face
        /// transform first, then the object transform.
        /// </summary>
        private Bounds CalculateBounds(Matrix4x4 objectTransform, Matrix4x4 faceTransform, float gridScale, Vector4[] verts, int vertCount) {
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (var i = 0; i < vertCount; i++) {
                var worldPoint = objectTransform.MultiplyPoint(faceTransform.MultiplyPoint(verts[i]));
                min = Vector3.Min(min, worldPoint);
                max = Vector3.Max(max, worldPoint);
            }

            var boundsCenter = (min + max) / 2.0f;
            // The padding is added to the full size, so each side grows by a quarter of the grid
            // scale: a 2×1×0 box with grid scale 1 becomes 2.5×1.5×0.5.
            var boundsSize = max - min;
            boundsSize += Vector3.one * gridScale / 2; // Small padding to ensure near edge slats do not get culled

            var newBounds = new Bounds(boundsCenter, boundsSize);
            return newBounds;
        }

        /// <summary>
        /// Finds the triangular grid cells that cover the face outline. The grid alternates up- and
        /// down-pointing unit-side triangles, each column step 0.5 wide and each row √3/2 tall. A
        /// cell is kept when its center, taken to UV space by GridTransform, lies inside the face
        /// polygon or within the scaled circumradius plus the miter margin of it. FloatMode.Fast
        /// lets Burst reorder float math, so results may differ slightly from managed code.
        /// </summary>
        [BurstCompile(FloatMode = FloatMode.Fast)]
        private struct PatchPositionsJob : IJob {
            /// <summary>
            /// Unit-side triangle constants: circumradius 1/√3 ≈ 0.577 and row height √3/2 ≈ 0.866.
            /// The up triangle's centroid sits 0.289 above its base, and the down triangle's sits
            /// at 0.866 − 0.289 ≈ 0.577.
            /// </summary>
            private static readonly float constantSqrt3 = (float)Math.Sqrt(3d);
            private static readonly float constantCircumRadius = (float)(constantSqrt3 / 3d);
            private static readonly float2 constantCircumRadiusBox = new float2(constantCircumRadius, constantCircumRadius);
            private static readonly float2 triangleSize = new float2(0.5f, constantSqrt3 / 2f);
            private static readonly float2 upCenter = new float2(0, 0.5f / constantSqrt3);
            private static readonly float2 downCenter = new float2(0, triangleSize.y - upCenter.y);

            /// <summary>
            /// GridTransform maps grid space into UV space. UVs holds the face polygon's UV corners
            /// in its columns, and only the first VertCount of them are read.
            /// </summary>
            [ReadOnly] public float4x4 GridTransform;
            [ReadOnly] public float GridScale;
            [ReadOnly] public float MiterMargin;
            [ReadOnly] public float4x4 UVs;
            [ReadOnly] public int VertCount;

            /// <summary>
            /// Outputs: each kept cell adds one entry to all three lists, at matching indices.
            /// </summary>
            [WriteOnly] public NativeList<float4x4> Transforms;
            [WriteOnly] public NativeList<float4x4> TransformsInverse;
            [WriteOnly] public NativeList<float3> PatchData;

            /// <summary>
            /// Returns the signed distance from p to the polygon: the smallest distance to any
            /// edge, negative when p is inside. For each edge j→i, p is projected onto the segment
            /// with the parameter clamped to 0–1. The sign flips each time the edge straddles p's
            /// height with p on the matching side, so an odd count of crossings, as for an inside
            /// point, leaves it negative. Example: for the unit square and p = (0.5, 0.5) the
            /// result is −0.5.
            /// </summary>
            public float PolyDistance(float4x4 verts, int vertCount, float2 p) {
                // Starts from the squared distance to vertex 0; with vertCount 0 the loop is
                // skipped and that distance is returned unsigned.
                var d = math.dot(p - verts[0].xy, p - verts[0].xy);
                var s = 1.0f;
                for (int i = 0, j = vertCount - 1; i < vertCount; j = i, i++) {
                    var e = verts[j].xy - verts[i].xy;
                    var w = p - verts[i].xy;
                    var b = w - e * math.clamp(math.dot(w, e) / math.dot(e, e), 0f, 1f);
                    d = math.min(d, math.dot(b, b));
                    // The third test is the 2D cross product of e and w, which tells which side of
                    // the edge p lies on.
                    var c = new bool3(p.y >= verts[i].y, p.y < verts[j].y, e.x * w.y > e.y * w.x);
                    if (math.all(c) || math.all(!c)) s *= -1.0f;
                }

                return s * math.sqrt(d);
            }

            /// <summary>
            /// Bounds the face in grid cells, then walks every cell in that box row by row and
            /// keeps those near the face.
            /// </summary>
            public void Execute() {
                // The UV corners are taken into grid space to size the search box.
                var invGridTransform = math.inverse(GridTransform);

                var min = new float2(float.MaxValue, float.MaxValue);
                var max = new float2(float.MinValue, float.MinValue);

                for (var i = 0; i < VertCount; i++) {
                    var localPoint = math.mul(invGridTransform, new float4(UVs[i].xy, 0, 1)).xy;
                    min = math.min(min, localPoint);
                    max = math.max(max, localPoint);
                }

                // Padding by the circumradius and the miter margin lets cells whose centers fall
                // outside the face, but which may still overlap it, enter the search.
                min -= constantCircumRadiusBox;
                max += constantCircumRadiusBox;

                min -= MiterMargin;
                max += MiterMargin;

                // Dividing by the cell step and rounding outward gives integer cell indices: a
                // grid-space x range of −0.7 to 1.2 becomes −1.4 to 2.4, then −2 to 3.
                min /= triangleSize;
                max /= triangleSize;

                min = math.floor(min);
                max = math.ceil(max);

                var uv = min; // We want to step from left to right and top to bottom for later multithreading optimizations (nearest neighbors, in particular)
                // x runs from min.x through max.x inclusive, and y from min.y up to but not
                // including max.y.
                while (uv.y < max.y) {
                    // Up and down triangles alternate like a checkerboard: a cell points up when x
                    // and y have the same parity. Adding 2 before the second % 2 turns C#'s
                    // negative remainders into 0 or 1, so (−3, 1) gives 1 and 1 and points up,
                    // while (0, 1) points down.
                    var isUp = (2 + uv.x % 2) % 2 == (2 + uv.y % 2) % 2;
                    // The cell center in grid space is column × 0.5 and row × √3/2, plus the
                    // centroid offset for the cell's orientation; cell (1, 0) is a down triangle
                    // centered at (0.5, 0.577).
                    var iuv = uv * triangleSize + (isUp ? upCenter : downCenter);

                    var localPoint = new float4(iuv.x, iuv.y, 0, 1);

                    // The threshold is the unit circumradius scaled by GridScale plus the margin,
                    // measured in UV space; inside points give a negative distance, so they pass
                    // for any non-negative margin.
                    if (PolyDistance(UVs, VertCount, math.mul(GridTransform, localPoint).xy) < constantCircumRadius * GridScale + MiterMargin) {
                        // The stored transform first moves the origin to the cell center, then
                        // maps grid space into UV space.
                        var transform = math.mul(GridTransform, float4x4.Translate(localPoint.xyz));

                        Transforms.Add(transform);
                        TransformsInverse.Add(math.inverse(transform));
                        // Patch data keeps the integer cell index, plus +1 for up and −1 for down.
                        PatchData.Add(new float3(uv.x, uv.y, isUp ? 1 : -1));
                    }

                    uv.x++;
                    if (uv.x > max.x) {
                        uv.x = min.x;
                        uv.y += 1;
                    }
                }
            }
        }
    }
}

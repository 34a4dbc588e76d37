/*
 * Tests the sediment rendering pieces one at a time. SedimentMeshRenderer lays patches over one 2
 * x 2 face and draws only from camera renders, and DepthBaker goes through bake, unbake and its
 * textureUpdated event. TextureUtil.ResizeTexture follows a reuse-or-replace rule, DepthCapture
 * renders only through its own Capture call, SdfFromTexture produces a result texture, and
 * SedimentChunkMeshGenerator3 binds a preview. The objects are built by hand and read through
 * public state, with reflection used only for a private compute buffer.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Brivatia.Tests
{
    public class RenderingTests : SceneTest
    {
        /// <summary>
        /// Corners of a 2 x 2 square in the xy plane, used as both the vertices and the UVs of the
        /// single face.
        /// </summary>
        static readonly Vector4[] square = { new Vector4(0, 0, 0, 0), new Vector4(2, 0, 0, 0), new Vector4(2, 2, 0, 0), new Vector4(0, 2, 0, 0) };

        /// <summary>
        /// The face and effector are wired up while the object is inactive. The effector's one
        /// geometry object at (1, 0, 1) must appear as a single entry holding that object's
        /// world-to-local matrix.
        /// </summary>
        [Fact]
        public void MeshRendererLaysPatchesOverFacesAndDrawsWhenACameraRenders()
        {
            Play();
            var go = new GameObject("Sediment");
            go.SetActive(false);
            var mesh = go.AddComponent<SedimentMesh>();
            mesh.sedimentFaces = new List<SedimentFace> { new SedimentFace { verts = square, uvs = square, clippingPlanes = new Vector4[4], vertCount = 4, transform = Matrix4x4.identity, inverseTransform = Matrix4x4.identity } };
            var geometry = new GameObject("Geometry").AddComponent<SedimentEffectorGeometry>();
            geometry.transform.position = new Vector3(1, 0, 1);
            var effector = go.AddComponent<SedimentEffector>();
            effector.geometry = new List<SedimentEffectorGeometry> { geometry };
            var renderer = go.AddComponent<SedimentMeshRenderer>();
            renderer.sedimentMesh = mesh;
            renderer.effector = effector;
            renderer.gridTransform = new GameObject("Grid").transform;
            go.SetActive(true);
            Frames(1);

            // Triangle patches of side 1 whose centres lie within circumradius + miter margin of the 2x2 face
            Assert.Equal(26, renderer.sedimentRenderers[0].patchCount);
            Assert.Equal(8, renderer.sedimentRenderers[0].slatsPerPatch);
            Assert.Equal(1, effector.count);
            Assert.Equal(geometry.transform.worldToLocalMatrix, effector.transforms[0]);

            // No materials are set, so a draw fails as Unity's does: it happens only when a camera renders
            var camera = new GameObject("Camera").AddComponent<Camera>();
            // Render draws at once, so the failed draw surfaces here as an exception. After
            // slatSize is set to 0 and a frame passes, the render no longer throws, nor does it
            // with the renderer disabled.
            Assert.Throws<ArgumentNullException>(() => camera.Render());
            renderer.slatSize = 0;
            Frames(1);
            camera.Render();
            renderer.enabled = false;
            camera.Render();
        }

        /// <summary>
        /// The live texture is a created 64-wide RenderTexture. Bake swaps it for a 64-wide
        /// Texture2D and releases the live one. Re-enabling after a move reloads the baked pixels,
        /// undoing the white pixel, and keeps the matrix taken at bake time. Unbake restores a
        /// created RenderTexture and the current matrix, and the event fires three times in total.
        /// </summary>
        [Fact]
        public void DepthBakerBakesUnbakesAndLoadsItsBakedStateBackOnEnable()
        {
            Play();
            var baker = new GameObject("Baker").AddComponent<DepthBaker>();
            Frames(1);
            var live = Assert.IsType<RenderTexture>(baker.depthTexture);
            Assert.True(live.IsCreated());
            Assert.Equal(64, live.width);

            int updates = 0;
            Action<DepthBaker> counter = b => updates++;
            DepthBaker.textureUpdated += counter;
            try
            {
                var bakedMatrix = baker.transform.worldToLocalMatrix;
                baker.Bake();
                var baked = Assert.IsType<Texture2D>(baker.depthTexture);
                Assert.True(baker.isBaked && baker.hasDepth && baked.width == 64 && !live.IsCreated());

                baker.transform.position = new Vector3(3, 0, 0);
                baked.SetPixel(0, 0, Color.white);
                baker.enabled = false;
                baker.enabled = true;
                Assert.Equal(new Color(0, 0, 0, 0), baked.GetPixel(0, 0));
                Assert.Equal(bakedMatrix, baker.worldToLocal);

                baker.Unbake();
                Assert.False(baker.isBaked);
                Assert.True(baker.depthTexture is RenderTexture again && again.IsCreated());
                Assert.Equal(baker.transform.worldToLocalMatrix, baker.worldToLocal);
                Assert.Equal(3, updates);
            }
            finally
            {
                // The event is static, so the counter is detached even when an assertion throws.
                DepthBaker.textureUpdated -= counter;
            }
        }

        /// <summary>
        /// Null yields a created 8 x 8 texture, and the same size hands back that very object. A
        /// new size returns another created texture and leaves the old one no longer created.
        /// </summary>
        [Fact]
        public void ResizeTextureKeepsASizedTextureAndReleasesOneItReplaces()
        {
            var texture = TextureUtil.ResizeTexture(null, 8, 8);
            Assert.Same(texture, TextureUtil.ResizeTexture(texture, 8, 8));
            var resized = TextureUtil.ResizeTexture(texture, 16, 8);
            Assert.True(resized.IsCreated() && resized.width == 16 && !texture.IsCreated());
        }

        /// <summary>
        /// The scene's own camera renders during the frame, yet the texture stays uncreated until
        /// Capture is called. Each capture is disposed by its using block.
        /// </summary>
        [Fact]
        public void DepthCaptureRendersIntoItsTextureOnlyFromItsOwnCamera()
        {
            Play();
            new GameObject("Camera").AddComponent<Camera>();
            var texture = new RenderTexture(16, 16, 8, RenderTextureFormat.ARGB32);
            using (var capture = new DepthCapture(texture) { rotation = Quaternion.identity, orthographic = true })
            {
                Frames(1);
                Assert.False(texture.IsCreated());
                capture.Capture();
                Assert.True(texture.IsCreated());
            }
            using (var noTexture = new DepthCapture(null))
            {
                noTexture.Capture(); // nothing to draw into: skipped
            }
        }

        /// <summary>
        /// The 32 x 16 source is never created by the test. Update creates it along with a result
        /// of the same size in ARGB64, and Dispose leaves the result comparing equal to null.
        /// </summary>
        [Fact]
        public void SdfFromTextureUpdatesItsResultFromARenderTexture()
        {
            var source = new RenderTexture(32, 16, 0, RenderTextureFormat.ARGB32);
            var sdf = new SdfFromTexture(source);
            sdf.Update();
            Assert.True(source.IsCreated() && sdf.result.IsCreated());
            Assert.Equal((32, 16, RenderTextureFormat.ARGB64), (sdf.result.width, sdf.result.height, sdf.result.format));
            sdf.Dispose();
            Assert.True(sdf.result == null);
        }

        /// <summary>
        /// Two scales are given, and calling DoValidate directly must show the last mesh of the
        /// last scale in the MeshFilter. It must also upload that scale's two pivots to the private
        /// buffer, which is read back through reflection.
        /// </summary>
        [Fact]
        public void MeshGenerator3PreviewBindsTheLastMeshAndItsBuffers()
        {
            var data = ScriptableObject.CreateInstance<SedimentChunkMeshData>();
            var last = new Mesh();
            var pivots = new[] { new float3(1, 2, 3), new float3(4, 5, 6) };
            data.scales = new[]
            {
                new SedimentChunkMeshData.ScaleData { meshes = new[] { new Mesh() }, pivots = new float3[1], sizes = new float3[1], orientations = new int[1], stripes = new int[1] },
                new SedimentChunkMeshData.ScaleData { meshes = new[] { new Mesh(), last }, pivots = pivots, sizes = pivots, orientations = new[] { 1, 2 }, stripes = new[] { 3, 4 } }
            };
            var generator = new GameObject("Generator").AddComponent<SedimentChunkMeshGenerator3>();
            generator.meshData = data;
            generator.DoValidate();

            Assert.Same(last, generator.GetComponent<MeshFilter>().sharedMesh);
            var buffer = (ComputeBuffer)typeof(SedimentChunkMeshGenerator3).GetField("meshPivotsBuffer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(generator);
            var read = new float3[2];
            buffer.GetData(read);
            Assert.Equal(pivots, read);
        }
    }
}

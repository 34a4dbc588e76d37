/*
 * Checks what SedimentChunk passes on for rendering: its fill data texture, its material property
 * block, the baked mesh shown at a distance, the data given to other renderers' materials, and
 * freeze particles. Non-public fields are read by reflection through Private, so renaming them
 * breaks these tests. MakeChunk differs from the one in the chunk tests only by giving each chunk
 * a material from the "Sediment/Chunk" shader. Cameras from MakeCamera face (1.5, 1.5, 1.5), the
 * centre of the default 3 m chunk.
 */
using System.Reflection;
using Unity.Burst.Intrinsics;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Brivatia.Tests
{
    public class PresentationTests : SceneTest
    {
        /// <summary>
        /// GetField returns null for an unknown name, so a wrong name ends in a
        /// NullReferenceException.
        /// </summary>
        static T Private<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        static SedimentChunk MakeChunk(System.Action<SedimentChunk> setup = null)
        {
            var gameObject = new GameObject("Chunk");
            gameObject.SetActive(false);
            var chunk = gameObject.AddComponent<SedimentChunk>();
            chunk.overrideMaterial = new Material(Shader.Find("Sediment/Chunk"));
            setup?.Invoke(chunk);
            gameObject.SetActive(true);
            Frames(3);
            return chunk;
        }

        static Camera MakeCamera(Vector3 position)
        {
            var camera = new GameObject("Camera").AddComponent<Camera>();
            camera.transform.position = position;
            camera.transform.rotation = Quaternion.LookRotation(new Vector3(1.5f, 1.5f, 1.5f) - position);
            return camera;
        }

        // The chunk's fill data texture has a border of one texel around the grid
        static v64 Texel(SedimentChunk chunk, int3 texel) =>
            Private<Texture3D>(chunk, "sourceFillDataTexture").GetPixelData<v64>(0)[Grid.GridPositionToIndex(texel, chunk.gridExtents + 2)];

        [Fact]
        public void ChunkDataTexturesFollowTheFillAndDrawOnCameraRender()
        {
            Play();
            var chunk = MakeChunk();
            var camera = MakeCamera(new Vector3(1.5f, 6f, -6f));
            // Texel (1, 6, 1) is node (0, 5, 0), directly under the melt light.
            var filled = Texel(chunk, new int3(1, 6, 1));

            for (int i = 0; i < 60; i++)
            {
                EnvironmentalSedimentSystem.CastSpotlight(new float3(0.25f, 3.5f, 0.25f), new float3(0f, -1f, 0f), 3f, 20f, EnvironmentalSedimentSystem.Action.Melt);
                Frames(1);
            }

            Assert.True(Texel(chunk, new int3(1, 6, 1)).UShort0 < filled.UShort0);
            // Texel (4, 6, 4) is node (3, 5, 3), outside the 20 degree cone, so its fill is
            // unchanged.
            Assert.Equal(filled.UShort0, Texel(chunk, new int3(4, 6, 4)).UShort0);
            // The border texel holds 0xffff in the fill field.
            Assert.Equal(0xffff, Texel(chunk, new int3(0, 0, 0)).UShort0);
            // After melting, the non-public texture state reads Propagating.
            Assert.Equal("Propagating", Private<object>(chunk, "fillDataTextureState").ToString());

            // Glow (y) cools faster than fracture (z), also when the live sculptors rewrite the whole texture
            chunk.liveSculptors = true;
            Frames(3);
            Assert.True(Texel(chunk, new int3(1, 6, 1)).UShort1 < Texel(chunk, new int3(1, 6, 1)).UShort2);

            chunk.disableDrawing = true;
            chunk.UndoMelting();
            Frames(2);
            // With drawing disabled, the texture state after the undo is expected to read Changed.
            Assert.Equal("Changed", Private<object>(chunk, "fillDataTextureState").ToString());
        }

        [Fact]
        public void GradientControllerAndDepthBakerReachTheChunk()
        {
            Play();
            var controller = new GameObject("Gradient").AddComponent<SedimentChunkGradientController>();
            var baker = new GameObject("Depth").AddComponent<DepthBaker>();
            // Controller and baker are assigned in setup, before the chunk is enabled.
            var chunk = MakeChunk(c => { c.gradientController = controller; c.depthBaker = baker; });

            controller.transform.position = new Vector3(0f, 1f, 0f);
            Frames(1);
            // Bake runs after the frame in which the controller was moved.
            baker.Bake();

            var properties = Private<MaterialPropertyBlock>(chunk, "visualsMaterialProps");
            // One at the controller, zero five metres below its end point
            float4 gradient = properties.GetVector("_PackedGlowGradient");
            // The gradient acts as a plane: its dot product with (x, y, z, 1) is 0 at the
            // controller height y = 1 and 1 five metres higher, at y = 6.
            Assert.Equal(0f, math.dot(gradient, new float4(0f, 1f, 0f, 1f)), 4);
            Assert.Equal(1f, math.dot(gradient, new float4(0f, 6f, 0f, 1f)), 4);
            // The chunk passes on the baker's own texture instance.
            Assert.Same(baker.depthTexture, properties.GetTexture("_DepthTexture"));
        }

        [Fact]
        public void BakedStaticMeshShowsOnlyBeyondTheStaticMeshDistance()
        {
            Play();
            var chunk = MakeChunk(c => c.staticMeshDistance = 20f);
            // At z = -40 the camera is about 41.5 m from the chunk centre, beyond the 20 m
            // distance, so the baked mesh is shown. At z = -5 it is 6.5 m away and the mesh is
            // hidden.
            var camera = MakeCamera(new Vector3(1.5f, 1.5f, -40f));

            chunk.Bake();
            Frames(1);
            var meshRenderer = chunk.GetComponent<MeshRenderer>();
            Assert.True(chunk.isBaked && meshRenderer.enabled);

            camera.transform.position = new Vector3(1.5f, 1.5f, -5f);
            Frames(1);
            Assert.False(meshRenderer.enabled);

            chunk.Unbake();
            Assert.False(chunk.isBaked);
            // Unbake removes the MeshRenderer component itself rather than only disabling it.
            Assert.Null(chunk.GetComponent<MeshRenderer>());
        }

        [Fact]
        public void RealityMeltingObjectsReadTheChunkData()
        {
            Play();
            var reality = new GameObject("Reality").AddComponent<MeshRenderer>();
            // One shared material, so the property block is read at index 0.
            reality.sharedMaterials = new[] { new Material(Shader.Find("Lit")) };
            var chunk = MakeChunk();

            chunk.realityMeltingObjects = new[] { reality };
            chunk.RefreshRealityMelting();
            chunk.transform.position = new Vector3(0f, 2f, 0f);
            // The chunk is moved after the refresh; UndoMelting and one frame follow before the
            // check.
            chunk.UndoMelting();
            Frames(1);

            var properties = new MaterialPropertyBlock();
            reality.GetPropertyBlock(properties, 0);
            Assert.Equal(1, properties.GetInt("_HasSedimentChunkDataTexture"));
            // The renderer gets the chunk's own fill data render texture. The matrix check maps
            // the chunk's new world origin (0, 2, 0) and compares the result with the local origin
            // under localToDataMatrix.
            Assert.Same(Private<RenderTexture>(chunk, "fillDataTexture"), properties.GetTexture("_SedimentChunkDataTexture"));
            // The world to data matrix follows the moved chunk on the visuals update
            Assert.Equal(properties.GetMatrix("_WorldToSedimentChunkData").MultiplyPoint(new Vector3(0f, 2f, 0f)),
                Private<Matrix4x4>(chunk, "localToDataMatrix").MultiplyPoint(Vector3.zero));

            // An empty entry is passed over, as the update passes over it
            chunk.realityMeltingObjects = new[] { null, reality };
            // This part passes if the refresh and the frame with a null entry throw nothing.
            chunk.RefreshRealityMelting();
            Frames(1);
        }

        [Fact]
        public void FrozenChunkNodesEmitFreezeParticles()
        {
            Play();
            var particles = new GameObject("Freeze particles").AddComponent<ParticleSystem>();
            // One particle per node at least (edge 0.5), so the count does not hang on the chunk's random seed
            MakeChunk(c => { c.overrideFreezeParticles = particles; c.freezeParticleDensity = 8f; });

            // A 60 degree freeze cone from 1.25 m above node (2, 5, 2), held for one frame.
            EnvironmentalSedimentSystem.CastSpotlight(new float3(1.25f, 4f, 1.25f), new float3(0f, -1f, 0f), 5f, 60f, EnvironmentalSedimentSystem.Action.Freeze);
            Frames(1);

            Assert.True(particles.particleCount > 0);
        }
    }
}

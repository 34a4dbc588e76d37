/*
 * Checks the rendering side of a SedimentPuddle by reading its private fields through reflection.
 * It covers the draw-argument buffer and material properties set at start, and the per-vertex
 * state channel of the surface mesh after fill is removed and one side frozen. It also covers
 * whether a camera render prepares a draw, freeze particle emission, and the edit-mode path before
 * play starts. Each test builds a fresh puddle over a 4 x 4 square through MakePuddle, and all but
 * the edit-mode test call Play first. Frames advances the host so the puddle's per-frame work runs
 * before the assertions read anything.
 */
using System;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using ESS = Brivatia.EnvironmentalSedimentSystem;

namespace Brivatia.Tests
{
    // The puddle's presentation: renderer setup, node state in the surface mesh each frame, drawing on camera render
    // (play and edit mode) and freeze particles. The renderer's results show only in its private fields.
    public class PuddlePresentationTests : SceneTest
    {
        /// <summary>
        /// The polygon, 0.5 spacing and whatever setUp changes are all written while the GameObject
        /// is inactive, so nothing that runs when SetActive(true) enables the component sees
        /// default values.
        /// </summary>
        static SedimentPuddle MakePuddle(Action<SedimentPuddle> setUp = null)
        {
            var go = new GameObject("Puddle");
            go.SetActive(false);
            var puddle = go.AddComponent<SedimentPuddle>();
            puddle.polygonVertices = new[] { new float2(-2, -2), new float2(2, -2), new float2(2, 2), new float2(-2, 2) };
            puddle.minDistanceBetweenPoints = 0.5f;
            setUp?.Invoke(puddle);
            go.SetActive(true);
            return puddle;
        }

        /// <summary>
        /// Ten units above the origin, pitched 90 degrees about x so the camera looks straight down
        /// at the puddle's plane at y 0.
        /// </summary>
        static Camera CameraAbove()
        {
            var camera = new GameObject("Camera").AddComponent<Camera>();
            camera.transform.position = new Vector3(0, 10, 0);
            camera.transform.rotation = Quaternion.Euler(90, 0, 0);
            return camera;
        }

        /// <summary>
        /// A misspelled name makes GetField return null, so the call throws NullReferenceException
        /// instead of failing an assertion.
        /// </summary>
        static T Field<T>(SedimentPuddle puddle, string name) =>
            (T)typeof(SedimentPuddle).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(puddle);

        // Per split vertex of the surface mesh: fill, frozen amount, freeze/melt animation, melt glow.
        static Vector4[] StateUVs(SedimentPuddle puddle)
        {
            // The buffer is sized to the mesh's vertex count so GetUVs can fill every vertex. Temp
            // memory does not outlive the frame, which is why the data is copied out with ToArray
            // before returning.
            var uvs = new NativeArray<Vector4>(Field<Mesh>(puddle, "surfaceMesh").vertexCount, Allocator.Temp);
            // UV channel 1, the mesh's second set, carries the state vectors; the read-only mesh
            // data is disposed once the copy is made.
            using (var data = Mesh.AcquireReadOnlyMeshData(Field<Mesh>(puddle, "surfaceMesh"))) data[0].GetUVs(1, uvs);
            return uvs.ToArray();
        }

        /// <summary>
        /// Fires a freeze spotlight straight down from 3 units above (1.5, 0, 0), over the +x half
        /// of the square, passing 4 and 10 as given.
        /// </summary>
        static void Freeze()
        {
            ESS.CastSpotlight(new float3(1.5f, 3, 0), new float3(0, -1, 0), 4, 10, ESS.Action.Freeze);
        }

        /// <summary>
        /// The second row's counts follow from the quad override: 6 indices from its two triangles,
        /// and 8 columns x 4 rows = 32 instances at 0.5 x 1 spacing over the 4 x 4 square. In the
        /// first row, 256 = 16 x 16 at the settings' spacing.
        /// </summary>
        [Theory]
        [InlineData(false, 0u, 256u, 0.1f)] // the settings' blank mesh, 0.25 spacing and height
        [InlineData(true, 6u, 32u, 0.3f)]
        public void SetupSizesInstanceDataFromOverridesOrSettings(bool overrides, uint indexCount, uint instances, float height)
        {
            Play();
            // The four vertices are all zero, since only the quad's index count reaches the draw
            // arguments.
            var quad = new Mesh { vertices = new Vector3[4], triangles = new[] { 0, 1, 2, 0, 2, 3 } };
            var puddle = MakePuddle(p =>
            {
                // Returning early leaves every override unset, which is the case the first row
                // expects.
                if (!overrides) return;
                p.overrideInstanceMesh = quad;
                p.overrideInstancePlacement = true;
                p.overrideInstanceSpacing = new Vector2(0.5f, 1f);
                p.overrideHeight = 0.3f;
            });
            Frames(1); // no camera: the draw arguments keep the instance count

            // Indirect draw arguments are five uints; the first two are the index count per
            // instance and the instance count.
            var args = new uint[5];
            Field<ComputeBuffer>(puddle, "argsBuffer").GetData(args);
            var props = Field<MaterialPropertyBlock>(puddle, "instanceMaterialProps");
            Assert.Equal(new[] { indexCount, instances }, args.Take(2));
            Assert.Equal(height, props.GetFloat("_Height"));
            Assert.True(((RenderTexture)props.GetTexture("_DataTexture")).IsCreated()); // rendered by the data texture pass
        }

        /// <summary>
        /// Node 0 of a full puddle loses 0.6, so the lowest fill in x is 1 - 0.6 = 0.4. The frozen
        /// side must show some vertex frozen beyond 0.5, and the far side some vertex still full
        /// and unfrozen.
        /// </summary>
        [Fact]
        public void SurfaceMeshFollowsFillAndFreezeEachFrame()
        {
            Play();
            var puddle = MakePuddle(p => p.startFilled = true);
            puddle.RemoveFillFromNode(0, 0.6f);
            Freeze();
            Frames(1);

            var uvs = StateUVs(puddle);
            // Precision 2 compares after rounding to two decimals, so float error in 1 - 0.6 does
            // not fail the check.
            Assert.Equal(0.4f, uvs.Min(uv => uv.x), 2);
            Assert.Contains(uvs, uv => uv.y > 0.5f);
            Assert.Contains(uvs, uv => uv.x == 1f && uv.y == 0f);
        }

        /// <summary>
        /// After a frame, the block must carry this frame's time and the puddle's current world
        /// matrix, which shows a draw was prepared while the puddle at x 1 was in view.
        /// </summary>
        [Fact]
        public void DrawsOnCameraRenderOnlyWhenInFrustum()
        {
            Play();
            var camera = CameraAbove();
            var puddle = MakePuddle();
            puddle.transform.position = new Vector3(1, 0, 0);
            Frames(1);

            var props = Field<MaterialPropertyBlock>(puddle, "instanceMaterialProps");
            Assert.Equal(Time.time, props.GetFloat("_PuddleTime"));
            Assert.Equal(puddle.transform.localToWorldMatrix, props.GetMatrix("_LocalToWorld"));

            // Pitching -90 degrees points the camera straight up, leaving the puddle at y 0 behind
            // it.
            camera.transform.rotation = Quaternion.Euler(-90, 0, 0); // looking away
            Frames(1);
            // Time.time has moved on by a frame, so a value still unequal to it was not written
            // during this frame's render.
            Assert.NotEqual(Time.time, props.GetFloat("_PuddleTime"));
        }

        /// <summary>
        /// Only the freeze prefab is assigned. The number of live particles in the one
        /// ParticleSystem under the puddle must equal the nodes reported frozen through
        /// stateChanged, while the prefab itself stays at zero, so emission comes from a copy under
        /// the puddle.
        /// </summary>
        [Fact]
        public void FreezeEmitsOneParticlePerFrozenNode()
        {
            Play();
            var prefab = new GameObject("Freeze particles").AddComponent<ParticleSystem>();
            var puddle = MakePuddle(p =>
            {
                p.startFilled = true;
                p.overrideFreezeParticles = prefab; // alone: no ambient particles sample the data texture
            });
            int frozen = 0;
            puddle.stateChanged += e => frozen += e.nodesFrozen;
            Frames(1);
            Freeze();
            Frames(2);

            var freezeParticles = puddle.GetComponentsInChildren<ParticleSystem>().Single();
            // More than 5 frozen nodes keeps the equality below from passing trivially on zero.
            Assert.True(frozen > 5);
            Assert.Equal(frozen, freezeParticles.particleCount);
            Assert.Equal(0, prefab.particleCount);
        }

        /// <summary>
        /// In edit mode the state UVs are already full before any frame. One frame leaves the old
        /// data texture and compute shader comparing equal to null, which is how Unity reports
        /// destroyed objects, while the fill stays full and the camera's render sets _PuddleTime.
        /// </summary>
        [Fact]
        public void EditModeRunsOneSyncPassThenDrawsOnCameraRender()
        {
            CameraAbove();
            var puddle = MakePuddle(p => p.startFilled = true);
            Assert.All(StateUVs(puddle), uv => Assert.Equal(1f, uv.x));
            var dataTexture = Field<RenderTexture>(puddle, "dataTexture");
            var compute = Field<ComputeShader>(puddle, "instanceTransformsCompute");

            Frames(1); // the new transform revalidates the puddle, then the camera renders
            Assert.All(StateUVs(puddle), uv => Assert.Equal(1f, uv.x));
            Assert.True(dataTexture == null && compute == null); // the refresh destroyed what it replaced
            Assert.Equal(Time.time, Field<MaterialPropertyBlock>(puddle, "instanceMaterialProps").GetFloat("_PuddleTime"));

            Play(); // the edit-mode puddle is enabled again in play mode
            Frames(1);
            // A count of 1 means the switch into play mode leaves the edit-mode puddle registered
            // only once.
            Assert.Equal(1, ESS.sedimentPuddleCount);
        }
    }
}

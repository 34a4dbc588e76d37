/*
 * Runs SedimentPuddle's simulation and queries in play mode. It covers node layouts from convex,
 * concave and degenerate polygons, projection onto colliders, baking, adding, spreading and
 * draining fill, and spotlight freezing and melting. It also covers the collision mesh from frozen
 * triangles, raycasts, capsule casts, shape and closest-node queries, frozen and liquid islands,
 * and snapshot sculpting. MakePuddle enters play mode, configures the inactive puddle, enables it
 * and runs one frame, so tests start from a built puddle. Several tests check a query's answer
 * against the same answer worked out by hand from node states read back through the puddle's
 * GetNode methods.
 */
using System;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using ESS = Brivatia.EnvironmentalSedimentSystem;
using Filter = Brivatia.SedimentPuddle.ClosestNodeQueryFilter;

namespace Brivatia.Tests
{
    public class PuddleTests : SceneTest
    {
        /// <summary>
        /// A side-4 square centred on the local origin, with area 16, shared by most tests.
        /// </summary>
        static readonly float2[] Square = { new float2(-2, -2), new float2(2, -2), new float2(2, 2), new float2(-2, 2) };
        static readonly float3 Down = new float3(0, -1, 0);

        /// <summary>
        /// Position and fields are set on the inactive object so the puddle builds from them when
        /// SetActive(true) enables it. The frame afterwards lets that build finish before the test
        /// reads nodes.
        /// </summary>
        static SedimentPuddle MakePuddle(float2[] polygon, Action<SedimentPuddle> setUp = null, Vector3 position = default)
        {
            Play();
            var go = new GameObject("Puddle");
            go.SetActive(false);
            go.transform.position = position;
            var puddle = go.AddComponent<SedimentPuddle>();
            puddle.polygonVertices = polygon;
            puddle.minDistanceBetweenPoints = 0.5f;
            setUp?.Invoke(puddle);
            go.SetActive(true);
            Frames(1);
            return puddle;
        }

        static SedimentPuddle FilledPuddle() => MakePuddle(Square, p => p.startFilled = true);

        /// <summary>
        /// The top face sits at y = top: a 1-unit-thick box centred half a unit lower, 10 x 10 so
        /// it covers the whole square. For example, Ground(-1) is centred at -1.5 and spans -2 to
        /// -1.
        /// </summary>
        static BoxCollider Ground(float top)
        {
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            ground.transform.position = new Vector3(0, top - 0.5f, 0);
            ground.size = new Vector3(10, 1, 10);
            return ground;
        }

        /// <summary>
        /// Local node position comes from the static state; fill and frozen flags live in the
        /// dynamic state instead.
        /// </summary>
        static float3 Position(SedimentPuddle puddle, int node)
        {
            puddle.GetNodeStaticState(node, out var state);
            return (float3)state.localPosition;
        }

        static SedimentPuddle.NodeDynamicState Node(SedimentPuddle puddle, int node)
        {
            puddle.GetNodeDynamicState(node, out var state);
            return state;
        }

        /// <summary>
        /// Matching node indices in ascending order, so they compare directly with sorted island
        /// node lists.
        /// </summary>
        static int[] Nodes(SedimentPuddle puddle, Func<SedimentPuddle.NodeDynamicState, bool> where) =>
            Enumerable.Range(0, puddle.simulationNodeCount).Where(i => where(Node(puddle, i))).ToArray();

        /// <summary>
        /// Unfiltered nearest node within 100 units, which spans any puddle here; the success flag
        /// is ignored.
        /// </summary>
        static int ClosestNode(SedimentPuddle puddle, float3 position)
        {
            puddle.GetClosestNodeSync(new SedimentPuddle.ClosestNodeQueryInput { queryPosition = position, queryRange = 100f }, out var result);
            return result.nodeIndex;
        }

        // Freezes the filled nodes within about 1.3 of (1.5, 0, 0), on one side of the square.
        static void Freeze()
        {
            // The frame inside the helper lets callers read frozen state straight after calling
            // Freeze.
            ESS.CastSpotlight(new float3(1.5f, 3, 0), Down, 4, 10, ESS.Action.Freeze);
            Frames(1);
        }

        /// <summary>
        /// Starts 2 above (x, 0, z) and points down over a length of 5, so a hit on a flat puddle
        /// at y 0 lies at distance 2.
        /// </summary>
        static SedimentPuddle.RaycastInput RayDown(float x, float z) =>
            new SedimentPuddle.RaycastInput { origin = new float3(x, 2, z), direction = Down, distance = 5 };

        /// <summary>
        /// The square at x 5 must have zero-height world bounds centred there. The L's arms are 1
        /// wide, so its area is 4 + 3 = 7, and no node may fall in the missing 3 x 3 corner where x
        /// and z both exceed 1; the 0.01 slack admits nodes on the inner edges.
        /// </summary>
        [Fact]
        public void BuildsConvexAndConcavePuddlesFromPolygon()
        {
            var square = MakePuddle(Square, null, new Vector3(5, 0, 0));
            var l = MakePuddle(new[] { new float2(0, 0), new float2(4, 0), new float2(4, 1), new float2(1, 1), new float2(1, 4), new float2(0, 4) });

            // Two, because the degenerate line puddle is created only afterwards.
            Assert.Equal(2, ESS.sedimentPuddleCount);
            Assert.True(square.simulationNodeCount > 20);
            Assert.Equal(16f, square.surfaceArea, 3);
            Assert.Equal(new Bounds(new Vector3(5, 0, 0), new Vector3(4, 0, 4)), square.worldBounds);
            Assert.Equal(7f, l.surfaceArea, 3);
            Assert.DoesNotContain(Enumerable.Range(0, l.simulationNodeCount), i => Position(l, i).x > 1.01f && Position(l, i).z > 1.01f);
            // (3, 3) lies inside the missing corner, while (3, 0.5) lies on the bottom arm.
            Assert.False(l.RaycastSync(RayDown(3, 3), out _)); // no triangle spans the notch
            Assert.True(l.RaycastSync(RayDown(3, 0.5f), out _));

            // Fewer than 3 points: enabled without a triangulation, holding no nodes
            var line = MakePuddle(new[] { new float2(0, 0), new float2(1, 0) });
            // Extra frames run the node-less puddle's updates before its count is read.
            Frames(2);
            Assert.Equal(0, line.simulationNodeCount);
        }

        [Fact]
        public void ProjectToSurfaceDropsNodesOntoColliderBelow()
        {
            Ground(-1f);
            // Projection is switched on before activation, so the first build already drops every
            // node and the bounds centre to the ground's top at -1.
            var puddle = MakePuddle(Square, p => p.projectToSurface = true);

            Assert.All(Enumerable.Range(0, puddle.simulationNodeCount), i => Assert.Equal(-1f, Position(puddle, i).y, 3));
            Assert.Equal(-1f, puddle.worldBounds.center.y, 3);
        }

        /// <summary>
        /// Bake stores the projected positions in the private serialisedState bytes. After the
        /// ground drops by 2, re-enabling keeps nodes at the baked -1. Once Unbake clears the field
        /// to null, the next enable projects onto the new top at -3.
        /// </summary>
        [Fact]
        public void BakeKeepsAndUnbakeRestoresNodePositions()
        {
            var ground = Ground(-1f);
            var puddle = MakePuddle(Square, p => p.projectToSurface = true);
            var state = typeof(SedimentPuddle).GetField("serialisedState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            puddle.Bake();
            ground.transform.position += Vector3.down * 2;
            // Toggling enabled rebuilds the puddle, which is when the baked data, or a fresh
            // projection, takes effect.
            puddle.enabled = false;
            puddle.enabled = true;
            Assert.True(puddle.isBaked);
            Assert.NotEmpty((byte[])state.GetValue(puddle));
            Assert.Equal(-1f, Position(puddle, 0).y, 3);

            puddle.Unbake();
            puddle.enabled = false;
            puddle.enabled = true;
            Assert.False(puddle.isBaked);
            Assert.Null(state.GetValue(puddle));
            Assert.Equal(-3f, Position(puddle, 0).y, 3);
        }

        [Fact]
        public void FillIsAddedAndRemoved()
        {
            var puddle = MakePuddle(Square);
            puddle.AddFillToNode(0, 0.4f);
            Frames(1);
            Assert.Equal(0.4f, puddle.totalFill, 2);
            puddle.RemoveFillFromNode(0, 0.1f);
            Frames(1);
            Assert.Equal(0.3f, puddle.totalFill, 2);

            // Adding by position succeeds inside the polygon and returns false at x 3, beyond the
            // square's edge at 2.
            Assert.True(puddle.AddSedimentAtPosition(new float3(-1, 0, 1), 0.1f));
            Assert.False(puddle.AddSedimentAtPosition(new float3(3, 0, 0), 0.1f)); // outside the polygon
            Frames(1);
            float fill = puddle.totalFill;
            Assert.True(fill > 0.3f);

            ESS.AddSedimentToPuddle(new float3(1, 0.4f, -1), 0.5f, 0.1f); // a drop above the puddle, within its radius
            Frames(1);
            Assert.True(puddle.totalFill > fill);

            // A U whose notch cuts triangles away: the node at the notch's mouth keeps the area of all its kept triangles (0.145)
            var u = MakePuddle(new[] { new float2(0, 0), new float2(6, 0), new float2(6, 4), new float2(4.5f, 4), new float2(4.5f, 1.5f), new float2(1.5f, 1.5f), new float2(1.5f, 4), new float2(0, 4) },
                p => { p.minDistanceBetweenPoints = 0.6f; p.randomSeed = 7; }, new Vector3(10, 0, 0));
            // In local terms the drop lands at (4.55, 3.95), just right of the notch's corner at
            // (4.5, 4). The expected total is the amount over that node's area: 0.02 / 0.145 ≈
            // 0.138.
            ESS.AddSedimentToPuddle(new float3(14.55f, 0, 3.95f), 0.5f, 0.02f);
            Frames(1);
            Assert.Equal(0.02f / 0.145f, u.totalFill, 2);
        }

        /// <summary>
        /// Three units of fill on node 5 spread out within three frames: node 5 settles at 0.5,
        /// more than three nodes hold some fill, and the total stays 3. Thirty frames of 1/30 s are
        /// one second of draining at the set rate, after which totalFill must be exactly 0.
        /// </summary>
        [Fact]
        public void OverfilledNodesSpreadAndFillDrains()
        {
            var puddle = MakePuddle(Square);
            puddle.AddFillToNode(5, 3f);
            Frames(3);
            Assert.Equal(0.5f, (float)Node(puddle, 5).fill, 3); // spread down to the threshold
            Assert.True(Nodes(puddle, n => n.fill > 0).Length > 3);
            Assert.Equal(3f, puddle.totalFill, 2);

            puddle.amountToDrainPerSecond = 1f;
            Frames(30);
            Assert.Equal(0f, puddle.totalFill);
        }

        /// <summary>
        /// Freezing must raise one system-wide event, and the per-puddle nodesFrozen total must
        /// equal the frozen nodes, between one and half of them. Ten melt casts from 1 unit up,
        /// each followed by a one-second frame, must thaw them all and report the same count as
        /// melted.
        /// </summary>
        [Fact]
        public void SpotlightFreezesAndMeltsFilledNodes()
        {
            var puddle = FilledPuddle();
            int frozen = 0, melted = 0, systemEvents = 0;
            puddle.stateChanged += e => { frozen += e.nodesFrozen; melted += e.nodesMelted; };
            Action<SedimentPuddle.StateChangedEventInfo> onSystem = e => systemEvents++;
            ESS.sedimentPuddleStateChanged += onSystem;
            try
            {
                Freeze();
                int frozenNodes = Nodes(puddle, n => n.isFrozen).Length;
                Assert.InRange(frozenNodes, 1, puddle.simulationNodeCount / 2);
                Assert.Equal(frozenNodes, frozen);
                Assert.Equal(1, systemEvents);

                for (int i = 0; i < 10; i++)
                {
                    ESS.CastSpotlight(new float3(1.5f, 1, 0), Down, 4, 120, ESS.Action.Melt);
                    Frames(1, 1f);
                }
                Assert.Empty(Nodes(puddle, n => n.isFrozen));
                Assert.Equal(frozenNodes, melted);
            }
            finally
            {
                // The system event is static, so the handler is removed in finally; otherwise it
                // would outlive a failing test.
                ESS.sedimentPuddleStateChanged -= onSystem;
            }
        }

        /// <summary>
        /// The scene holds nothing else, so a physics ray at x 1.5 over the frozen side can hit
        /// only the puddle's collider. One at x -1.5 over liquid must hit nothing, since only
        /// frozen triangles make up the collision mesh.
        /// </summary>
        [Fact]
        public void FrozenTrianglesBecomeTheCollisionMesh()
        {
            var puddle = FilledPuddle();
            Freeze();
            Frames(3);

            Assert.NotNull(puddle.collider.sharedMesh);
            Assert.True(puddle.collider.IsSedimentPuddleCollider());
            Assert.True(Physics.Raycast(new Vector3(1.5f, 2, 0), Vector3.down, out var hit, 5f));
            Assert.Same(puddle.collider, hit.collider);
            Assert.False(Physics.Raycast(new Vector3(-1.5f, 2, 0), Vector3.down, out _, 5f));
        }

        /// <summary>
        /// Over the frozen side, a hit 2 below the ray's start is flagged frozen. The system-wide
        /// raycast finds liquid at x -1.5 and nothing at x 3, outside the square. Capsule casts
        /// report between one and all touched triangles frozen on the frozen side, and none on the
        /// liquid side.
        /// </summary>
        [Fact]
        public void RaycastAndCapsulecastReportFrozenSurface()
        {
            var puddle = FilledPuddle();
            Freeze();
            Frames(3);

            Assert.True(puddle.RaycastSync(RayDown(1.5f, 0), out var onFrozen));
            Assert.True(onFrozen.isFrozen);
            Assert.Equal(2f, onFrozen.hit.distance, 3);
            Assert.True(ESS.RaycastPuddles(RayDown(-1.5f, 0), out var onLiquid));
            Assert.False(onLiquid.isFrozen);
            Assert.False(ESS.RaycastPuddles(RayDown(3, 0), out _));

            var capsule = new SedimentPuddle.CapsulecastInput { capsuleLineStart = new float3(1.5f, 0.3f, 0), capsuleLineEnd = new float3(1.5f, 1, 0), radius = 0.5f };
            Assert.True(puddle.CapsulecastSync(capsule, out var result));
            Assert.InRange(result.frozenTriangles, 1, result.triangleCount);
            capsule.capsuleLineStart.x = capsule.capsuleLineEnd.x = -1.5f;
            Assert.True(puddle.CapsulecastSync(capsule, out result));
            Assert.Equal(0, result.frozenTriangles);
        }

        /// <summary>
        /// The volume is turned 30 degrees about y, so the box case rotates each offset by -30
        /// degrees into the volume's frame and compares it with extents taken as half sizes. The
        /// cylinder case uses horizontal distance alone, and normalised fill is 1 because the
        /// puddle starts full.
        /// </summary>
        [Theory]
        [InlineData(SedimentPuddle.QueryShape.Box)]
        [InlineData(SedimentPuddle.QueryShape.Sphere)]
        [InlineData(SedimentPuddle.QueryShape.Cylinder)]
        public void ShapeQueriesCountTheNodesInside(SedimentPuddle.QueryShape shape)
        {
            var puddle = FilledPuddle();
            var centre = new float3(1.5f, 0.5f, 0);
            var go = new GameObject("Volume");
            go.SetActive(false);
            go.transform.position = centre;
            var volume = go.AddComponent<SedimentPuddleQueryVolume>();
            volume.shape = shape;
            volume.radius = 0.8f;
            volume.extents = new float3(1.2f, 0.8f, 0.3f);
            volume.height = 1.6f;
            go.transform.rotation = Quaternion.Euler(0, 30, 0);
            go.SetActive(true);
            Freeze();

            Func<int, bool> inside = i =>
            {
                var offset = Position(puddle, i) - centre;
                return shape == SedimentPuddle.QueryShape.Box ? math.all(math.abs(math.rotate(Quaternion.Euler(0, -30, 0), offset)) < new float3(1.2f, 0.8f, 0.3f))
                    : shape == SedimentPuddle.QueryShape.Sphere ? math.length(offset) < 0.8f
                    : math.length(offset.xz) <= 0.8f;
            };
            int expected = Enumerable.Range(0, puddle.simulationNodeCount).Count(inside);
            int frozen = Enumerable.Range(0, puddle.simulationNodeCount).Count(i => inside(i) && Node(puddle, i).isFrozen);
            // Both counts must be positive so the equalities cannot pass on empty results.
            Assert.True(expected > 0 && frozen > 0);
            Assert.True(puddle.ShapeQuerySync(volume.queryInput, out var result));
            Assert.Equal(expected, result.containedNodes);
            Assert.Equal(1f, result.normalisedFillAmount, 3);
            Assert.Equal(expected, volume.result.containedNodes);
            Assert.True(ESS.QueryPuddles(volume.queryInput, out result));
            Assert.Equal(expected, result.containedNodes);
            Assert.Equal(frozen, result.frozenNodes);
        }

        /// <summary>
        /// With spacing 1, the node nearest (-1, -1) is emptied and the one nearest (-1, 1) halved
        /// to 0.5, so Empty, AnyFill and FullyFilled pick out different nodes. The puddle sits at
        /// the origin, so local node positions double as world positions. Querying 0.7 above the
        /// expected node with range 1 must find it again through the system at distance 0.7.
        /// </summary>
        [Theory]
        [InlineData(Filter.NoFilter)]
        [InlineData(Filter.Empty)]
        [InlineData(Filter.AnyFill)]
        [InlineData(Filter.FullyFilled)]
        [InlineData(Filter.Frozen)]
        public void ClosestNodeHonoursItsFilter(Filter filter)
        {
            var puddle = MakePuddle(Square, p => { p.startFilled = true; p.minDistanceBetweenPoints = 1f; });
            Freeze();
            puddle.RemoveFillFromNode(ClosestNode(puddle, new float3(-1, 0, -1)), 1f);
            puddle.RemoveFillFromNode(ClosestNode(puddle, new float3(-1, 0, 1)), 0.5f);
            Frames(1);

            Func<SedimentPuddle.NodeDynamicState, bool> passes = filter switch
            {
                Filter.Empty => n => n.fill == 0,
                Filter.AnyFill => n => n.fill > 0,
                Filter.FullyFilled => n => n.fill >= 1,
                Filter.Frozen => n => n.isFrozen,
                _ => n => true
            };
            int expected = Nodes(puddle, passes).OrderBy(i => math.length(Position(puddle, i))).First();
            var input = new SedimentPuddle.ClosestNodeQueryInput { queryPosition = float3.zero, queryRange = 10f, filter = filter };
            Assert.True(puddle.GetClosestNodeSync(input, out var result));
            Assert.Equal(expected, result.nodeIndex);

            input.queryPosition = Position(puddle, expected) + new float3(0, 0.7f, 0);
            input.queryRange = 1f;
            Assert.True(ESS.GetClosestPuddleNode(input, out result));
            Assert.Equal(expected, result.nodeIndex);
            Assert.Equal(0.7f, result.distance, 3);
        }

        /// <summary>
        /// One frozen side splits the full square into two islands. Ordering by isFrozen puts the
        /// liquid island first, and each island's sorted node list must equal the nodes found by
        /// scanning.
        /// </summary>
        [Fact]
        public void IslandsSeparateFrozenAndLiquidRegions()
        {
            var puddle = FilledPuddle();
            Freeze();

            Assert.Equal(2, puddle.islandCount);
            var islands = puddle.islandDescriptions.Take(2).OrderBy(d => d.isFrozen).ToArray();
            Assert.False(islands[0].isFrozen);
            Assert.True(islands[1].isFrozen);
            Assert.Equal(Nodes(puddle, n => !n.isFrozen), islands[0].nodeIndices.OrderBy(i => i));
            Assert.Equal(Nodes(puddle, n => n.isFrozen), islands[1].nodeIndices.OrderBy(i => i));
        }

        /// <summary>
        /// The add sphere of radius 10 covers the whole square, and the subtract box of width 3
        /// centred at x 2 spans x 0.5 to 3.5. So after the post-interaction snapshot, nodes at x ≤
        /// 0 are full and those at x ≥ 1 are empty, while nodes in between, near the box's edge, go
        /// unchecked.
        /// </summary>
        [Fact]
        public void PostInteractionSnapshotAppliesSculptors()
        {
            var sculptors = new GameObject("Sculptors");
            var add = new GameObject("Add").AddComponent<SedimentPuddleSculptor>();
            add.transform.parent = sculptors.transform;
            add.shape = SedimentPuddleSculptor.Shape.Sphere;
            add.sphereRadius = 10f;
            var subtract = new GameObject("Subtract").AddComponent<SedimentPuddleSculptor>();
            subtract.transform.parent = sculptors.transform;
            subtract.transform.position = new Vector3(2, 0, 0);
            subtract.operation = SedimentPuddleSculptor.Operation.Subtract;
            subtract.boxBounds = new Bounds(Vector3.zero, new Vector3(3, 2, 6));
            var puddle = MakePuddle(Square, p =>
            {
                p.minDistanceBetweenPoints = 1f; // full nodes do not spread
                p.postInteractionSnapshot = new SedimentPuddle.SnapshotStateData { sculptorHierarchy = sculptors };
            });
            // The snapshot data alone fills nothing until SetToSnapshot applies it.
            Assert.Equal(0f, puddle.totalFill);

            puddle.SetToSnapshot(SedimentPuddle.SnapshotType.PostInteraction);
            Frames(1);
            var nodes = Enumerable.Range(0, puddle.simulationNodeCount);
            Assert.All(nodes.Where(i => Position(puddle, i).x <= 0), i => Assert.Equal(1f, (float)Node(puddle, i).fill));
            Assert.All(nodes.Where(i => Position(puddle, i).x >= 1), i => Assert.Equal(0f, (float)Node(puddle, i).fill));

            puddle.SetToSnapshot(SedimentPuddle.SnapshotType.Default);
            Frames(1);
            Assert.Equal(0f, puddle.totalFill);
        }
    }
}

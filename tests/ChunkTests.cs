/*
 * Drives SedimentChunk through the scene harness. Each test calls Play, builds a chunk with
 * MakeChunk and only then acts on it. Sculptors and other scene objects made before MakeChunk are
 * in the scene when the chunk initialises; the live-sculptor test instead makes one afterwards.
 * Melting and freezing come from EnvironmentalSedimentSystem.CastSpotlight issued before a frame
 * step, and results are read per node through Fill or through the chunk's query structs. On the
 * default 6x6x6 grid, node index i has its centre at 0.25 + 0.5 * i on each axis, which is how the
 * positions below are chosen.
 */
using System;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Brivatia.Tests
{
    public class ChunkTests : SceneTest
    {
        /// <summary>
        /// Spotlights here point straight down the y axis unless a test passes its own direction.
        /// </summary>
        static readonly float3 Down = new float3(0f, -1f, 0f);

        // A 6x6x6 chunk of 0.5 m nodes at the origin, set up before it is enabled, then initialised by the frame loop
        static SedimentChunk MakeChunk(Action<SedimentChunk> setup = null)
        {
            var gameObject = new GameObject("Chunk");
            gameObject.SetActive(false);
            var chunk = gameObject.AddComponent<SedimentChunk>();
            // A null setup leaves every chunk field at its default.
            setup?.Invoke(chunk);
            gameObject.SetActive(true);
            Frames(3);
            return chunk;
        }

        static SedimentChunkSculptor MakeSculptor(Vector3 position, SedimentChunkSculptor.Shape shape, SedimentChunkSculptor.Operation operation, Transform parent = null)
        {
            var gameObject = new GameObject("Sculptor");
            // The parent is set first with worldPositionStays false, and the world position is
            // applied after it, so a sculptor under a parent still lands exactly at position.
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.position = position;
            var sculptor = gameObject.AddComponent<SedimentChunkSculptor>();
            sculptor.shape = shape;
            sculptor.operationOnSediment = operation;
            // A sphere of radius 0.8 centred on a node holds the centres of face neighbours 0.5
            // away and edge neighbours about 0.71 away, but not the cube-corner neighbours about
            // 0.87 away; the box is a unit cube centred on the sculptor.
            sculptor.sphereRadius = 0.8f;
            sculptor.boxBounds = new Bounds(Vector3.zero, Vector3.one);
            // OnValidate is invoked directly once the fields are set; the composite case calls it
            // again after a child sculptor exists.
            sculptor.OnValidate();
            return sculptor;
        }

        /// <summary>
        /// Both containers use the same flat index from Grid.GridPositionToIndex; AbsoluteFill
        /// combines the node's sculptor state with its dynamic state, and the tests read 1 as full
        /// and 0 as empty.
        /// </summary>
        static float Fill(SedimentChunk chunk, int3 gridPosition) =>
            chunk.nodeSculptorStateContainer[Grid.GridPositionToIndex(gridPosition, chunk.gridExtents)].AbsoluteFill(chunk.activeDynamicStateContainer[Grid.GridPositionToIndex(gridPosition, chunk.gridExtents)]);

        static int Count(SedimentChunk chunk, bool filled)
        {
            // Only size is set, so the box keeps the struct's default origin and spans the whole
            // grid.
            chunk.QueryFill(new SedimentChunk.QueryGridVolume { size = chunk.gridExtents }, out var result);
            return filled ? result.nodesWithFillCount : result.nodesWithCapacityCount;
        }

        static void Melt(int frames, float3 origin, float spotAngle = 60f)
        {
            // The spotlight is cast again before every frame step, frames times in all; its 3 m
            // range from y = 3.5 ends at y = 0.5.
            for (int i = 0; i < frames; i++)
            {
                EnvironmentalSedimentSystem.CastSpotlight(origin, Down, 3f, spotAngle, EnvironmentalSedimentSystem.Action.Melt);
                Frames(1);
            }
        }

        [Fact]
        public void ChunkIsBuiltFromItsGrid()
        {
            Play();
            // 4 x 3 x 2 nodes of 0.25 m make 24 nodes in a 1 x 0.75 x 0.5 m box; shifted by the
            // chunk position (1, 0, 0), its centre is (1.5, 0.375, 0.25).
            var chunk = MakeChunk(c => { c.gridExtents = new int3(4, 3, 2); c.edgeLength = 0.25f; c.transform.position = new Vector3(1f, 0f, 0f); });
            var empty = MakeChunk(c => c.startFilled = false);

            Assert.True(chunk.initialized);
            Assert.Equal(24, chunk.nodeCount);
            Assert.Equal(new Vector3(1.5f, 0.375f, 0.25f), chunk.worldBounds.center);
            Assert.Equal(24, Count(chunk, filled: true));
            // A chunk with startFilled false is expected to have no node with capacity at all, not
            // merely no fill.
            Assert.Equal(0, Count(empty, filled: false));
            // Both chunks made in this test are counted by the system.
            Assert.Equal(2, EnvironmentalSedimentSystem.sedimentChunkCount);
        }

        [Fact]
        public void MeltSpotlightLowersFillInsideItsConeOnly()
        {
            Play();
            var particles = new GameObject("Melt particles").AddComponent<ParticleSystem>();
            var chunk = MakeChunk(c => c.overrideMeltParticles = particles);
            int chunkEvents = 0, systemEvents = 0;
            chunk.fillChanged += _ => chunkEvents++;
            Action<SedimentChunk> onSystemEvent = _ => systemEvents++;
            EnvironmentalSedimentSystem.sedimentChunkFillChanged += onSystemEvent;

            // The light at (0.25, 3.5, 0.25) is 0.75 m straight above node (0, 5, 0). Node (1, 5,
            // 1) is 0.71 m off the axis at that depth, about 43 degrees out, so it lies far
            // outside the 10 degree half angle of a 20 degree cone.
            Melt(60, new float3(0.25f, 3.5f, 0.25f), 20f);
            // The static handler is removed straight after melting, so it cannot count events from
            // later tests.
            EnvironmentalSedimentSystem.sedimentChunkFillChanged -= onSystemEvent;

            Assert.True(Fill(chunk, new int3(0, 5, 0)) < 0.5f);
            Assert.Equal(1f, Fill(chunk, new int3(1, 5, 1)));
            // Every chunk event is expected to be matched by exactly one system event.
            Assert.True(chunkEvents > 0 && systemEvents == chunkEvents);
            // Melting emits through the particle system given as overrideMeltParticles.
            Assert.True(particles.particleCount > 0);
        }

        [Fact]
        public void ObstructedLightDoesNotMelt()
        {
            Play();
            var roof = new GameObject("Roof").AddComponent<BoxCollider>();
            // The 4 m wide, 0.1 m thick roof at y = 3.2 lies over the whole chunk, between the
            // light at 3.5 and the top layer at 2.75.
            roof.transform.position = new Vector3(1.5f, 3.2f, 1.5f);
            roof.size = new Vector3(4f, 0.1f, 4f);
            var chunk = MakeChunk(c => c.testLightsForObstruction = true);

            Melt(30, new float3(1.5f, 3.5f, 1.5f));

            // With testLightsForObstruction on, node (2, 5, 2) under the roof keeps its full fill.
            Assert.Equal(1f, Fill(chunk, new int3(2, 5, 2)));

            // With a second light, from below and unobstructed, each light keeps its own shadow rays
            for (int i = 0; i < 30; i++)
            {
                EnvironmentalSedimentSystem.CastSpotlight(new float3(1.5f, 3.5f, 1.5f), Down, 3f, 60f, EnvironmentalSedimentSystem.Action.Melt);
                // The lower light points up from y = -0.5. Node (2, 5, 2) is about 3.27 m from it,
                // beyond its 3 m range, so only the roofed light could reach that node.
                EnvironmentalSedimentSystem.CastSpotlight(new float3(1.5f, -0.5f, 1.5f), -Down, 3f, 60f, EnvironmentalSedimentSystem.Action.Melt);
                Frames(1);
            }
            Assert.Equal(1f, Fill(chunk, new int3(2, 5, 2)));
            // Bottom node (2, 0, 2), centre y = 0.25, is about 0.83 m from the lower light and
            // melts.
            Assert.True(Fill(chunk, new int3(2, 0, 2)) < 1f);
        }

        [Fact]
        public void FreezeSpotlightFreezesLitNodes()
        {
            Play();
            var chunk = MakeChunk();

            // A 30 degree cone with a 5 m range, 1.25 m above node (2, 5, 2); a single frame is
            // enough.
            EnvironmentalSedimentSystem.CastSpotlight(new float3(1.25f, 4f, 1.25f), Down, 5f, 30f, EnvironmentalSedimentSystem.Action.Freeze);
            Frames(1);

            // ToArray copies the dynamic states so that isFrozen can be read by index.
            var frozen = chunk.activeDynamicStateContainer.ToArray();
            Assert.True(frozen[Grid.GridPositionToIndex(new int3(2, 5, 2), chunk.gridExtents)].isFrozen);
            // Node (2, 4, 2) lies on the same axis and well within range, yet it is expected to
            // stay unfrozen after this one frame.
            Assert.False(frozen[Grid.GridPositionToIndex(new int3(2, 4, 2), chunk.gridExtents)].isFrozen);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MeltedNodesRegrowOnlyWhenAllowed(bool canRegrow)
        {
            Play();
            // Regrowth is held off for 0.2 s after melting.
            var chunk = MakeChunk(c => { c.canRegrow = canRegrow; c.preventRegrowTime = 0.2f; });
            Melt(20, new float3(0.25f, 3.5f, 0.25f), 20f);
            float melted = Fill(chunk, new int3(0, 5, 0));

            Frames(120);

            Assert.True(melted < 1f);
            // With canRegrow, the node returns to exactly 1; without it, the fill must stay at
            // exactly the melted value through all 120 frames.
            Assert.Equal(canRegrow ? 1f : melted, Fill(chunk, new int3(0, 5, 0)));
        }

        [Theory]
        [InlineData(SedimentChunkSculptor.Shape.Sphere, SedimentChunkSculptor.Operation.Subtract, 0f, 1f)]
        [InlineData(SedimentChunkSculptor.Shape.Box, SedimentChunkSculptor.Operation.Intersection, 1f, 0f)]
        [InlineData(SedimentChunkSculptor.Shape.Composite, SedimentChunkSculptor.Operation.Subtract, 0f, 1f)]
        public void SculptorsSetNodeCapacity(SedimentChunkSculptor.Shape shape, SedimentChunkSculptor.Operation operation, float insideCapacity, float outsideCapacity)
        {
            Play();
            // (1.25, 1.25, 1.25) is the centre of node (2, 2, 2). Node (5, 5, 5) at (2.75, 2.75,
            // 2.75) is about 2.6 m away, outside both the 0.8 m sphere and the unit box.
            var centre = new Vector3(1.25f, 1.25f, 1.25f);
            var sculptor = MakeSculptor(centre, shape, operation);
            // The composite case nests a union sphere under the composite sculptor and expects the
            // same capacities as the plain subtract sphere.
            if (shape == SedimentChunkSculptor.Shape.Composite)
            {
                MakeSculptor(centre, SedimentChunkSculptor.Shape.Sphere, SedimentChunkSculptor.Operation.Union, sculptor.transform);
                sculptor.OnValidate();
            }
            // The chunk is made after the sculptors, so they are in the scene when it initialises.
            var chunk = MakeChunk();

            // Subtract takes capacity away inside the shape and leaves 1 elsewhere; intersection
            // keeps capacity only inside the shape.
            Assert.Equal(insideCapacity, chunk.nodeSculptorStateContainer[Grid.GridPositionToIndex(new int3(2, 2, 2), chunk.gridExtents)].maxFill);
            Assert.Equal(outsideCapacity, chunk.nodeSculptorStateContainer[Grid.GridPositionToIndex(new int3(5, 5, 5), chunk.gridExtents)].maxFill);
        }

        [Fact]
        public void LiveSculptorsFollowAMovedSculptor()
        {
            Play();
            var chunk = MakeChunk(c => c.liveSculptors = true);
            // This sculptor is made after the chunk; with liveSculptors on, it takes effect within
            // two frames.
            var sculptor = MakeSculptor(new Vector3(0.25f, 0.25f, 0.25f), SedimentChunkSculptor.Shape.Sphere, SedimentChunkSculptor.Operation.Subtract);
            Frames(2);
            Assert.Equal(0f, Fill(chunk, new int3(0, 0, 0)));

            // Moving from node (0, 0, 0) to node (5, 5, 5): the old node must refill to 1 and the
            // new one must empty.
            sculptor.transform.position = new Vector3(2.75f, 2.75f, 2.75f);
            Frames(2);

            Assert.Equal(1f, Fill(chunk, new int3(0, 0, 0)));
            Assert.Equal(0f, Fill(chunk, new int3(5, 5, 5)));
        }

        [Fact]
        public void UndoMeltingRestoresTheSelectedSnapshot()
        {
            Play();
            var snapshotRoot = new GameObject("Snapshot");
            // The hole sits under the snapshot root in Snapshot mode, so it acts only through the
            // post-interaction snapshot.
            var hole = MakeSculptor(new Vector3(2.75f, 2.75f, 2.75f), SedimentChunkSculptor.Shape.Sphere, SedimentChunkSculptor.Operation.Subtract, snapshotRoot.transform);
            hole.mode = SedimentChunkSculptor.Mode.Snapshot;
            var chunk = MakeChunk(c =>
            {
                c.postInteractionSnapshot = new SedimentChunk.SnapshotStateData { sculptorHierarchy = snapshotRoot };
                c.currentSnapshotType = SedimentChunk.SnapshotType.PostInteraction;
            });
            Melt(30, new float3(0.25f, 3.5f, 0.25f), 20f);
            Assert.True(Fill(chunk, new int3(0, 5, 0)) < 1f);

            // Undo brings melted node (0, 5, 0) back to 1. The snapshot hole empties node (5, 5,
            // 5) but leaves its capacity at 1.
            chunk.UndoMelting();
            Frames(1);

            Assert.Equal(1f, Fill(chunk, new int3(0, 5, 0)));
            Assert.Equal(0f, Fill(chunk, new int3(5, 5, 5)));
            Assert.Equal(1f, chunk.nodeSculptorStateContainer[Grid.GridPositionToIndex(new int3(5, 5, 5), chunk.gridExtents)].maxFill);
        }

        [Fact]
        public void QueriesCountFilledNodesInsideTheBox()
        {
            Play();
            MakeSculptor(new Vector3(0.25f, 0.25f, 0.25f), SedimentChunkSculptor.Shape.Box, SedimentChunkSculptor.Operation.Subtract);
            // canRegrow false keeps melted nodes empty. The non-public querySelfDuringUpdate flag
            // is set by reflection so that selfQueryResult is filled during updates.
            var chunk = MakeChunk(c => { c.canRegrow = false; typeof(SedimentChunk).GetField("querySelfDuringUpdate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(c, true); });
            var volumeObject = new GameObject("Query");
            volumeObject.transform.position = new Vector3(0.5f, 0.5f, 0.5f);
            volumeObject.SetActive(false);
            // The volume is configured while inactive, so the box size is in place before it is
            // enabled.
            var volume = volumeObject.AddComponent<SedimentChunkQueryVolume>();
            volume.boxSize = new float3(1f);
            volumeObject.SetActive(true);
            // The box spans 0 to 1 on each axis and holds node centres 0.25 and 0.75 per axis, 2 x
            // 2 x 2 = 8 nodes.
            var obb = new SedimentChunk.QueryObb { center = new float3(0.5f), rotation = quaternion.identity, extents = new float3(0.5f) };

            // The same box is asked three ways: from the chunk, through the system with matching
            // world bounds, and through the query volume synchronously. The volume's async result
            // is read after two frames.
            chunk.QueryFill(obb, out var local);
            EnvironmentalSedimentSystem.QueryChunks(obb, new Bounds(new Vector3(0.5f, 0.5f, 0.5f), Vector3.one), out var system);
            volume.QueryChunks(out var sync);
            Frames(2);

            // The box sculptor took the corner node of the eight under the query
            Assert.Equal(7, local.nodesWithFillCount);
            Assert.Equal(7, system.nodesWithFillCount);
            Assert.Equal(7, sync.nodesWithFillCount);
            Assert.True(volume.TryGetAsyncQueryResult(out var async));
            Assert.Equal(7, async.nodesWithFillCount);
            // 6 x 6 x 6 = 216 nodes, less the sculpted corner, gives 215.
            Assert.Equal(215, chunk.selfQueryResult.nodesWithFillCount);

            // A box off the cell boundaries still reaches every node centre it holds: 3 x 2 x 2
            chunk.QueryFill(new SedimentChunk.QueryObb { center = new float3(2.3f, 1.35f, 1.9f), rotation = quaternion.identity, extents = new float3(0.6f, 0.5f, 0.45f) }, out var offGrid);
            Assert.Equal(12, offGrid.nodesWithCapacityCount);
            // None of the 12 is touched by the corner sculptor, so each has both capacity and
            // fill.
            Assert.Equal(12, offGrid.nodesWithFillCount);

            // Once the chunk rests, the self query holds the state of its last update: light stops as the corner empties
            while (Fill(chunk, new int3(0, 5, 0)) > 0f)
            {
                // One frame of melting per pass until node (0, 5, 0) is fully empty; with
                // canRegrow off, it stays empty.
                Melt(1, new float3(0.25f, 3.5f, 0.25f), 20f);
            }
            Frames(5);
            // 216 less the sculpted corner and the melted top corner gives 214.
            Assert.Equal(214, chunk.selfQueryResult.nodesWithFillCount);
        }

        [Fact]
        public void FilledNodesGetBoxCollidersFromTheOctree()
        {
            Play();
            // Fills the first of the eight leaves of a depth 1 octree
            var fill = MakeSculptor(new Vector3(0.75f, 0.75f, 0.75f), SedimentChunkSculptor.Shape.Box, SedimentChunkSculptor.Operation.Union);
            // A 1.5 m box centred at 0.75 spans 0 to 1.5 and holds node centres 0.25, 0.75 and
            // 1.25 per axis: 3 x 3 x 3 nodes, exactly one octant of the 6 x 6 x 6 grid.
            fill.boxBounds = new Bounds(Vector3.zero, Vector3.one * 1.5f);
            // With startFilled false, the nodes start without capacity, so the union box is the
            // only source of filled nodes.
            var chunk = MakeChunk(c => c.startFilled = false);

            // Disabled colliders are filtered out, so only the active octree boxes are counted.
            var colliders = chunk.GetComponentsInChildren<BoxCollider>().Where(c => c.enabled).ToArray();
            Assert.Equal(new Vector3(0.75f, 0.75f, 0.75f), Assert.Single(colliders).center);
            Assert.All(colliders, c => Assert.True(c.IsSedimentChunkCollider()));
            // The ray at x, z = 0.5 passes over the filled octant and must hit a chunk collider.
            // The ray at 2.5 passes over the empty part and must hit nothing in the scene.
            Assert.True(Physics.Raycast(new Vector3(0.5f, 5f, 0.5f), Vector3.down, out var hit));
            Assert.True(hit.collider.IsSedimentChunkCollider());
            Assert.False(Physics.Raycast(new Vector3(2.5f, 5f, 2.5f), Vector3.down, out _));
        }

        [Theory]
        [InlineData(0f)]
        [InlineData(0.5f)]
        [InlineData(0.5f, true)]
        public void MeltedFillArrivesInTheConnectedPuddleAfterItsDelay(float timeDelay, bool raisedOnEnabledConnector = false)
        {
            Play();
            var chunk = MakeChunk();
            var puddle = new GameObject("Puddle").AddComponent<SedimentPuddle>();
            puddle.transform.position = new Vector3(1.5f, -1f, 1.5f);
            var connectorObject = new GameObject("Connector");
            connectorObject.SetActive(false);
            // The connector is wired while inactive, so chunk, puddle and delay are set before it
            // is enabled.
            var connector = connectorObject.AddComponent<SedimentMeltConnector>();
            connector.chunk = chunk;
            connector.puddle = puddle;
            // In the third case the connector is enabled with no delay. The delay is set
            // afterwards through the non-public OnValidate, invoked by reflection.
            connector.timeDelay = raisedOnEnabledConnector ? 0f : timeDelay;
            connectorObject.SetActive(true);
            if (raisedOnEnabledConnector)
            {
                // As the inspector does, once the connector has its mapping
                connector.timeDelay = timeDelay;
                typeof(SedimentMeltConnector).GetMethod("OnValidate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(connector, null);
            }

            // Six frames of a 60 degree melt over the chunk centre.
            Melt(6, new float3(1.5f, 3.5f, 1.5f));
            float early = puddle.totalFill;
            Frames(20);

            // One connection per node, 216 on the default grid.
            Assert.Equal(chunk.nodeCount, connector.connectionCount);
            // With any delay the puddle has received nothing after six frames; with none, it
            // already has fill.
            Assert.Equal(timeDelay > 0f, early == 0f);
            // After 20 more frames the delayed fill must have arrived as well.
            Assert.True(puddle.totalFill > 0f);
        }
    }
}

/*
 * Builds one sediment chunk scene on a freshly reset host and prints counts read back from it.
 * Components whose fields must be in place before they start are added to inactive objects, and
 * the objects are activated afterwards. Three frames run before the whole grid is first queried. A
 * melt spotlight is then cast and a frame stepped, ninety times, while fill-change events are
 * counted. Afterwards the chunk, the query volume, the nodes frozen by one freeze light, the
 * enabled box colliders and the puddle are read.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia.Example
{
    // A chunk with a sculptor, a puddle under it and a melt connector between them; a light melts the chunk each frame
    public static class ChunkScene
    {
        public static void Run()
        {
            Host.Reset();
            Host.Start();

            var chunkObject = new GameObject("Chunk");
            // Deactivating before AddComponent holds back the component's Awake and OnEnable until
            // SetActive(true), so canRegrow is already set when they run; the query volume and the
            // connector below follow the same pattern.
            chunkObject.SetActive(false);
            var chunk = chunkObject.AddComponent<SedimentChunk>();
            chunk.canRegrow = true;
            chunkObject.SetActive(true);

            var sculptorObject = new GameObject("Sculptor");
            // The sphere of radius 1 is centred 3 units above the chunk's object at the origin;
            // its Subtract operation is what the first print credits for the with-capacity count.
            sculptorObject.transform.position = new Vector3(0f, 3f, 0f);
            var sculptor = sculptorObject.AddComponent<SedimentChunkSculptor>();
            sculptor.shape = SedimentChunkSculptor.Shape.Sphere;
            sculptor.sphereRadius = 1f;
            sculptor.operationOnSediment = SedimentChunkSculptor.Operation.Subtract;

            var puddleObject = new GameObject("Puddle");
            puddleObject.transform.position = new Vector3(1.5f, -1f, 1.5f);
            var puddle = puddleObject.AddComponent<SedimentPuddle>();

            var queryObject = new GameObject("Query");
            // The unit query box is centred at (1.5, 2.5, 1.5), so it spans y 2 to 3 directly
            // below the melt light cast from (1.5, 3.5, 1.5).
            queryObject.transform.position = new Vector3(1.5f, 2.5f, 1.5f);
            queryObject.SetActive(false);
            var query = queryObject.AddComponent<SedimentChunkQueryVolume>();
            query.boxSize = new float3(1f);
            queryObject.SetActive(true);

            var connectorObject = new GameObject("Connector");
            connectorObject.SetActive(false);
            var connector = connectorObject.AddComponent<SedimentMeltConnector>();
            connector.chunk = chunk;
            connector.puddle = puddle;
            connectorObject.SetActive(true);

            // Three frames of 1/30 s run before any light, so the first fill count is taken on the
            // sculpted chunk alone.
            for (int i = 0; i < 3; i++)
            {
                Host.Frame(1f / 30f);
            }

            var all = new SedimentChunk.QueryGridVolume { size = chunk.gridExtents };
            chunk.QueryFill(all, out var before);
            Console.WriteLine($"Chunk: {chunk.nodeCount} nodes, {before.nodesWithCapacityCount} with capacity after the sphere sculptor, {before.nodesWithFillCount} filled");

            int fillEvents = 0;
            // Subscribed only after the baseline query, so the count printed after the loop covers
            // only events raised during the lit frames.
            EnvironmentalSedimentSystem.sedimentChunkFillChanged += _ => fillEvents++;
            for (int i = 0; i < 90; i++)
            {
                // The light is cast again before each of the 90 frames, which at 1/30 s each is 3
                // seconds of light.
                EnvironmentalSedimentSystem.CastSpotlight(new float3(1.5f, 3.5f, 1.5f), new float3(0f, -1f, 0f), 3f, 60f, EnvironmentalSedimentSystem.Action.Melt);
                Host.Frame(1f / 30f);
            }

            chunk.QueryFill(all, out var after);
            Console.WriteLine($"Chunk after 90 frames of light: {after.nodesWithFillCount} filled ({fillEvents} fill change events)");
            query.TryGetAsyncQueryResult(out var queried);
            Console.WriteLine($"Query volume on the lit top: {queried.nodesWithFillCount} of {queried.nodesWithCapacityCount} nodes still filled");
            // A single freeze light from (2.75, 4, 2.75), followed by one frame; the nodes'
            // isFrozen flags are read only after that frame.
            EnvironmentalSedimentSystem.CastSpotlight(new float3(2.75f, 4f, 2.75f), new float3(0f, -1f, 0f), 5f, 30f, EnvironmentalSedimentSystem.Action.Freeze);
            Host.Frame(1f / 30f);
            int frozen = 0;
            foreach (var node in chunk.activeDynamicStateContainer) frozen += node.isFrozen ? 1 : 0;
            Console.WriteLine($"Frozen by a freeze light: {frozen} nodes; enabled box colliders from the octree: {System.Linq.Enumerable.Count(chunk.GetComponentsInChildren<BoxCollider>(), c => c.enabled)}");
            Console.WriteLine($"Puddle under it: {puddle.simulationNodeCount} nodes, total fill {puddle.totalFill:F3} from the connector's {connector.connectionCount} connections");
        }
    }
}

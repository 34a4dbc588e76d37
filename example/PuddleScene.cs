/*
 * Builds a puddle over a 10 by 10 box collider and drives it through the host's frames, printing
 * what it reports at each stage. Drops fill one half of it, and one freeze spotlight then acts on
 * it while state-change events are printed. The puddle is then raycast, sphere-queried and
 * searched for its closest frozen node through EnvironmentalSedimentSystem. The camera and the
 * freeze particle system are created before the puddle is activated.
 */
using System;
using System.Linq;
using Brivatia;
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia.Example
{
    // A puddle over the ground: filled by drops, frozen on one side by a spotlight, then cast against and queried.
    public static class PuddleScene
    {
        public static void Run()
        {
            Host.Reset();
            Host.Start();
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            // Centre y -0.5 with height 1 puts the ground's top face at y 0, one unit below the
            // puddle's object.
            ground.transform.position = new Vector3(0, -0.5f, 0);
            ground.size = new Vector3(10, 1, 10);
            var camera = new GameObject("Camera").AddComponent<Camera>(); // the puddle draws on its render
            camera.transform.SetPositionAndRotation(new Vector3(0, 10, 0), Quaternion.Euler(90, 0, 0));
            var freezeParticles = new GameObject("Freeze particles").AddComponent<ParticleSystem>();

            var puddleObject = new GameObject("Puddle");
            // Inactive until every field below is set, so the puddle's Awake and OnEnable see the
            // polygon, spacing, projection and particle override.
            puddleObject.SetActive(false);
            puddleObject.transform.position = new Vector3(0, 1, 0);
            var puddle = puddleObject.AddComponent<SedimentPuddle>();
            // Five vertices make a 4 by 4 square around the object whose far edge is replaced by a
            // notch dipping to (0, 0.5), so the outline is concave.
            puddle.polygonVertices = new[] { new float2(-2, -2), new float2(2, -2), new float2(2, 2), new float2(0, 0.5f), new float2(-2, 2) };
            puddle.minDistanceBetweenPoints = 0.5f;
            puddle.projectToSurface = true;
            puddle.overrideFreezeParticles = freezeParticles; // copied under the puddle
            puddleObject.SetActive(true);
            Host.Frame(1f / 30f);
            Console.WriteLine($"puddle: {puddle.simulationNodeCount} nodes, area {puddle.surfaceArea}, bounds {puddle.worldBounds.center} {puddle.worldBounds.size}");

            // Because 0.25 is exact in binary, the steps land on 1.75 and 0 exactly: 15 x values
            // by 8 z values give 120 drops, all where z is at most 0.
            for (float x = -1.75f; x <= 1.75f; x += 0.25f)
            {
                for (float z = -1.75f; z <= 0f; z += 0.25f)
                {
                    EnvironmentalSedimentSystem.AddSedimentToPuddle(new float3(x, 0.2f, z), 0.5f, 0.2f);
                }
            }
            // Ten frames run after all the drops are added and before totalFill is read.
            for (int i = 0; i < 10; i++) Host.Frame(1f / 30f);
            Console.WriteLine($"total fill after drops: {puddle.totalFill}");

            // Subscribed before the freeze light, so state changes raised by the frames that
            // follow are printed.
            EnvironmentalSedimentSystem.sedimentPuddleStateChanged += e => Console.WriteLine($"state changed: {e.nodesFrozen} frozen, {e.nodesMelted} melted");
            EnvironmentalSedimentSystem.CastSpotlight(new float3(1.5f, 3, -1), new float3(0, -1, 0), 4, 10, EnvironmentalSedimentSystem.Action.Freeze);
            for (int i = 0; i < 4; i++) Host.Frame(1f / 30f);
            // Single throws unless exactly one ParticleSystem lies under the puddle; the
            // freezeParticles object made above is not its child, so the one found is the puddle's
            // copy.
            Console.WriteLine($"freeze particles emitted: {puddle.GetComponentsInChildren<ParticleSystem>().Single().particleCount}");
            // Only the first islandCount entries of islandDescriptions are printed, each as frozen
            // or liquid with its node count.
            Console.WriteLine($"islands: {puddle.islandCount} ({string.Join(", ", puddle.islandDescriptions.Take(puddle.islandCount).Select(d => (d.isFrozen ? "frozen " : "liquid ") + d.nodeIndices.Count))})");

            // Same origin and direction as the freeze light; over 5 units the ray goes from y 3 to
            // y -2, past the ground's top at 0.
            var ray = new SedimentPuddle.RaycastInput { origin = new float3(1.5f, 3, -1), direction = new float3(0, -1, 0), distance = 5 };
            EnvironmentalSedimentSystem.RaycastPuddles(ray, out var hit);
            // If the collider has no sharedMesh, ?. makes the whole division null and it prints as
            // empty text.
            Console.WriteLine($"ray hit {hit.hit.point}, frozen {hit.isFrozen}; frozen collision triangles {puddle.collider.sharedMesh?.triangles.Length / 24}");

            var sphere = new SedimentPuddle.ShapeQueryInput { shape = SedimentPuddle.QueryShape.Sphere, centre = new float3(0, 0.2f, -1), rotation = quaternion.identity, extents = new float3(1) };
            EnvironmentalSedimentSystem.QueryPuddles(sphere, out var query);
            Console.WriteLine($"sphere query: {query.containedNodes} nodes, fill {query.normalisedFillAmount:0.00}");

            // Searches within 2 units of (0, 0.5, -1) for frozen nodes only; the printed distance
            // is measured from that point.
            var closest = new SedimentPuddle.ClosestNodeQueryInput { queryPosition = new float3(0, 0.5f, -1), queryRange = 2, filter = SedimentPuddle.ClosestNodeQueryFilter.Frozen };
            EnvironmentalSedimentSystem.GetClosestPuddleNode(closest, out var node);
            Console.WriteLine($"closest frozen node to (0, 0.5, -1): {node.nodeIndex} at {node.distance:0.00}");
        }
    }
}

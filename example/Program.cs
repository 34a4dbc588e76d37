using System;
using Brivatia;
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia.Example
{
    public static class Program
    {
        public static void Main()
        {
            Host.Start();
            var chunkObject = new GameObject("Chunk");
            var chunk = chunkObject.AddComponent<SedimentChunk>();
            for (int i = 0; i < 4; i++) Host.Frame(1f / 30f);
            Console.WriteLine($"chunk initialized {chunk.initialized} nodes {chunk.nodeCount} bounds {chunk.worldBounds.center} {chunk.worldBounds.size}");
            chunk.QueryFill(new SedimentChunk.QueryGridVolume { origin = int3.zero, size = chunk.gridExtents }, out var before);
            Console.WriteLine($"fill before: {before.nodesWithFillCount}/{before.nodesWithCapacityCount}");
            for (int i = 0; i < 120; i++)
            {
                EnvironmentalSedimentSystem.CastSpotlight(new float3(1.5f, 3.5f, 1.5f), new float3(0, -1, 0), 3f, 60f, EnvironmentalSedimentSystem.Action.Melt);
                Host.Frame(1f / 30f);
            }
            chunk.QueryFill(new SedimentChunk.QueryGridVolume { origin = int3.zero, size = chunk.gridExtents }, out var after);
            float total = 0; foreach (var d in chunk.activeDynamicStateContainer) total += (float)d.fillAmount;
            Console.WriteLine($"total fill {total}");
            Console.WriteLine($"fill after: {after.nodesWithFillCount}/{after.nodesWithCapacityCount}");
        }
    }
}

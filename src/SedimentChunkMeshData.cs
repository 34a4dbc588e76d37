/*
 * A ScriptableObject asset holding, for each scale, parallel arrays of meshes and per-chunk data;
 * it has no logic of its own.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

public class SedimentChunkMeshData : ScriptableObject
{
    [Serializable]
    public struct ScaleData
    {
        public Mesh[] meshes;
        public int[] meshForLod;
        public float3[] pivots;
        public float3[] sizes;
        public int[] orientations;
        public int[] stripes;
        public int[] parentIndicies;
        public int[] depths;
    }

    public ScaleData[] scales;
}

/*
 * Holds a seed, a box size and per-axis subdivision counts on an object that requires a mesh
 * filter and renderer.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Brivatia
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class SedimentChunkMeshGenerator2 : MonoBehaviour
    {
        public int seed;
        
        public Vector3 size = new Vector3(1, 1, 2);
        public Vector3Int subdivisions = new Vector3Int(8, 8, 8);
    }
}

/*
 * Holds a seed and three slant-slice fractions, each limited to 0..1 in the inspector, on an
 * object that requires a mesh filter and renderer.
 */
using System;
using UnityEngine;

namespace Brivatia
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class SedimentChunkMeshGenerator : MonoBehaviour
    {
        public int seed;

        [Range(0.0f, 1.0f)]
        public float slantSliceX = 0.2f;
        [Range(0.0f, 1.0f)]
        public float slantSliceY = 0.2f;
        [Range(0.0f, 1.0f)]
        public float slantSliceZ = 0.2f;
    }
}

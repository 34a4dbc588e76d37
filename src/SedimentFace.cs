/*
 * Serializable polygon data: vertices, UVs, clipping planes, vertCount, a transform with its
 * inverse and an integer flipped flag.
 */
using UnityEngine;

namespace Brivatia
{
    [System.Serializable]
    public class SedimentFace
    {
        public Vector4[] verts;
        public Vector4[] uvs;
        public Vector4[] clippingPlanes;
        public int vertCount;
        public Matrix4x4 transform;
        public Matrix4x4 inverseTransform;
        public int flipped;
    }
}

/*
 * Shows the last mesh of a SedimentChunkMeshData asset and feeds that scale's per-piece data to
 * the renderer's shader. On validation it takes the last entry of scales and that scale's last
 * mesh, and assigns the mesh to the MeshFilter. It then copies pivots, sizes, orientations and
 * stripes into four new ComputeBuffers and binds them through a MaterialPropertyBlock under the
 * _Mesh names. Old buffers are disposed before new ones are made and again on destroy, so at most
 * one set exists per component.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Brivatia
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class SedimentChunkMeshGenerator3 : MonoBehaviour
    {
        public int seed;
        public int detail;

        [Range(0.0f, 1.0f)]
        public float slantSliceX = 0.2f;
        [Range(0.0f, 1.0f)]
        public float slantSliceY = 0.2f;
        [Range(0.0f, 1.0f)]
        public float slantSliceZ = 0.2f;
        
        public int3 size = new int3(4, 4, 12);
        public int3 subdivisions = new int3(2, 2, 2);

        public SedimentChunkMeshData meshData;
        
        ComputeBuffer meshPivotsBuffer;
        ComputeBuffer meshSizesBuffer;
        ComputeBuffer meshOrientationsBuffer;
        ComputeBuffer meshStripesBuffer;

        void OnValidate()
        {
            // Without a mesh data asset nothing changes, and any existing buffers are kept.
            if (!meshData)
            {
                return;
            }
            var scale = meshData.scales[meshData.scales.Length - 1];
            var finalMesh = scale.meshes[scale.meshes.Length - 1];
            GetComponent<MeshFilter>().mesh = finalMesh;

            var renderer = GetComponent<MeshRenderer>();
            var properties = new MaterialPropertyBlock();
            
            DisposeBuffers();

            // Strides are 12 bytes for the three-float pivots and sizes and 4 bytes for the
            // one-float orientations and stripes; each count is its array's length.
            meshPivotsBuffer = new ComputeBuffer(scale.pivots.Length, sizeof(float) * 3);
            meshSizesBuffer = new ComputeBuffer(scale.sizes.Length, sizeof(float) * 3);
            meshOrientationsBuffer = new ComputeBuffer(scale.orientations.Length, sizeof(float));
            meshStripesBuffer = new ComputeBuffer(scale.stripes.Length, sizeof(float));

            meshPivotsBuffer.SetData(scale.pivots);
            meshSizesBuffer.SetData(scale.sizes);
            meshOrientationsBuffer.SetData(scale.orientations);
            meshStripesBuffer.SetData(scale.stripes);
            
            properties.SetBuffer("_MeshPivots", meshPivotsBuffer);
            properties.SetBuffer("_MeshSizes", meshSizesBuffer);
            properties.SetBuffer("_MeshOrientations", meshOrientationsBuffer);
            properties.SetBuffer("_MeshStripes", meshStripesBuffer);

            // SetPropertyBlock replaces any block previously set on this renderer.
            renderer.SetPropertyBlock(properties);
        }

        public void DoValidate()
        {
            OnValidate();
        }
        
        private void OnDestroy()
        {
            DisposeBuffers();
        }
        
        private void DisposeBuffers()
        {
            meshPivotsBuffer?.Dispose();
            meshPivotsBuffer = null;
            meshSizesBuffer?.Dispose();
            meshSizesBuffer = null;
            meshOrientationsBuffer?.Dispose();
            meshOrientationsBuffer = null;
            meshStripesBuffer?.Dispose();
            meshStripesBuffer = null;
        }
    }
}

// Stand-in for UnityEngine.Mesh, Mesh.MeshData, CombineInstance, MeshTopology and IndexFormat (part of the Unity
// stand-in, not the engine): keeps vertices, normals, uv channels and sub-mesh indices on the CPU, with Unity's checks
// on 16-bit indices and out-of-range indices (logged, and the assignment ignored).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        struct SubMesh
        {
            public int[] indices;
            public MeshTopology topology;
            public int baseVertex;
        }

        const int k_MaxUInt16Vertices = 65535;

        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        // Each channel is kept as Vector4s, with the dimension it was last set with.
        Vector4[][] m_UVs = new Vector4[8][];
        SubMesh[] m_SubMeshes = { EmptySubMesh() };
        Bounds m_Bounds;

        public Mesh()
        {
        }

        static SubMesh EmptySubMesh() => new SubMesh { indices = new int[0], topology = MeshTopology.Triangles };

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public int vertexCount => m_Vertices.Length;

        public int subMeshCount
        {
            get => m_SubMeshes.Length;
            set
            {
                int old = m_SubMeshes.Length;
                Array.Resize(ref m_SubMeshes, Math.Max(value, 0));
                for (int i = old; i < m_SubMeshes.Length; i++) m_SubMeshes[i] = EmptySubMesh();
            }
        }

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => SetVertexPositions(value ?? new Vector3[0]);
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => SetNormals(value);
        }

        public Vector2[] uv
        {
            get
            {
                var channel = m_UVs[0] ?? new Vector4[0];
                return Array.ConvertAll(channel, v => (Vector2)v);
            }
            set => SetUVs(0, value);
        }

        // All triangle sub-meshes, one after another, with their base vertex added.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < m_SubMeshes.Length; i++)
                {
                    if (m_SubMeshes[i].topology == MeshTopology.Triangles) all.AddRange(GetIndices(i));
                }
                return all.ToArray();
            }
            set
            {
                if (!CheckIndices(value ?? new int[0], MeshTopology.Triangles, 0)) return;
                m_SubMeshes = new[] { new SubMesh { indices = (int[])(value ?? new int[0]).Clone(), topology = MeshTopology.Triangles } };
                RecalculateBounds();
            }
        }

        /// <summary>
        /// keepVertexLayout is ignored, so every attribute is dropped either way, whereas Unity
        /// with true keeps the vertex layout for the data set next.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_UVs = new Vector4[8][];
            m_SubMeshes = new[] { EmptySubMesh() };
            m_Bounds = default;
        }

        public void MarkDynamic()
        {
        }

        // Nothing to upload: the data stays readable.
        public void UploadMeshData(bool markNoLongerReadable)
        {
        }

        public void SetVertices(Vector3[] inVertices) => SetVertexPositions((Vector3[])inVertices.Clone());

        // The elements are read as positions: 12-byte structs such as Vector3 or float3.
        public void SetVertices<T>(NativeArray<T> inVertices) where T : struct
        {
            SetVertexPositions(MemoryMarshal.Cast<byte, Vector3>(NativeSpan.Bytes(inVertices)).ToArray());
        }

        public void SetNormals(Vector3[] inNormals)
        {
            inNormals = inNormals ?? new Vector3[0];
            if (inNormals.Length != 0 && !CheckVertexArray(inNormals.Length, "normals")) return;
            m_Normals = (Vector3[])inNormals.Clone();
        }

        public void SetUVs(int channel, Vector2[] uvs) => SetUVChannel(channel, uvs == null ? null : Array.ConvertAll(uvs, v => (Vector4)v));

        public void SetUVs(int channel, Vector3[] uvs) => SetUVChannel(channel, uvs == null ? null : Array.ConvertAll(uvs, v => (Vector4)v));

        // The elements are read as 2, 3 or 4 floats, from their size.
        public void SetUVs<T>(int channel, NativeArray<T> uvs) where T : struct
        {
            int dimension = Unsafe.SizeOf<T>() / sizeof(float);
            var floats = MemoryMarshal.Cast<byte, float>(NativeSpan.Bytes(uvs));
            var result = new Vector4[uvs.Length];
            for (int i = 0; i < result.Length; i++)
            {
                var f = floats.Slice(i * dimension, dimension);
                result[i] = new Vector4(f[0], f[1], dimension > 2 ? f[2] : 0f, dimension > 3 ? f[3] : 0f);
            }
            SetUVChannel(channel, result);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetSubMeshIndices((int[])indices.Clone(), topology, submesh, calculateBounds, baseVertex);
        }

        // The elements are read as 16- or 32-bit indices, from their size.
        public void SetIndices<T>(NativeArray<T> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) where T : struct
        {
            var bytes = NativeSpan.Bytes(indices);
            int[] values;
            if (Unsafe.SizeOf<T>() == sizeof(ushort))
            {
                var shorts = MemoryMarshal.Cast<byte, ushort>(bytes);
                values = new int[shorts.Length];
                for (int i = 0; i < values.Length; i++) values[i] = shorts[i];
            }
            else
            {
                values = MemoryMarshal.Cast<byte, int>(bytes).ToArray();
            }
            SetSubMeshIndices(values, topology, submesh, calculateBounds, baseVertex);
        }

        public int[] GetIndices(int submesh)
        {
            var subMesh = m_SubMeshes[submesh];
            var result = new int[subMesh.indices.Length];
            for (int i = 0; i < result.Length; i++) result[i] = subMesh.indices[i] + subMesh.baseVertex;
            return result;
        }

        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].indices.Length;

        // Sub-meshes keep their own index arrays, laid one after another in that order.
        public uint GetIndexStart(int submesh)
        {
            uint start = 0;
            for (int i = 0; i < submesh; i++) start += (uint)m_SubMeshes[i].indices.Length;
            return start;
        }

        public uint GetBaseVertex(int submesh) => (uint)m_SubMeshes[submesh].baseVertex;

        public MeshTopology GetTopology(int submesh) => m_SubMeshes[submesh].topology;

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }

        // Area-weighted face normals, summed on each vertex of the triangle sub-meshes.
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_SubMeshes.Length; s++)
            {
                if (m_SubMeshes[s].topology != MeshTopology.Triangles) continue;
                var indices = GetIndices(s);
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    var n = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    sums[a] += n;
                    sums[b] += n;
                    sums[c] += n;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            m_Normals = sums;
        }

        // Tangents are not kept: nothing reads them back.
        public void RecalculateTangents()
        {
        }

        // Throws ArgumentException when the result would need 32-bit indices and indexFormat is UInt16.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var parts = Array.FindAll(combine, c => c.mesh != null);
            int total = 0;
            foreach (var part in parts) total += part.mesh.vertexCount;
            if (indexFormat == IndexFormat.UInt16 && total > k_MaxUInt16Vertices)
            {
                throw new ArgumentException($"Mesh.CombineMeshes: the combined mesh has {total} vertices, more than 16-bit indices allow; set indexFormat to UInt32.");
            }

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            bool anyNormals = Array.Exists(parts, p => p.mesh.m_Normals.Length > 0);
            var uvs = new List<Vector4>[8];
            var subMeshes = new List<SubMesh>();
            var merged = new List<int>();
            foreach (var part in parts)
            {
                var mesh = part.mesh;
                int offset = vertices.Count;
                foreach (var v in mesh.m_Vertices) vertices.Add(useMatrices ? part.transform.MultiplyPoint3x4(v) : v);
                for (int i = 0; i < mesh.vertexCount && anyNormals; i++)
                {
                    var n = i < mesh.m_Normals.Length ? mesh.m_Normals[i] : Vector3.zero;
                    normals.Add(useMatrices ? part.transform.MultiplyVector(n).normalized : n);
                }
                for (int c = 0; c < 8; c++)
                {
                    if (!Array.Exists(parts, p => p.mesh.m_UVs[c] != null)) continue;
                    uvs[c] = uvs[c] ?? new List<Vector4>();
                    for (int i = 0; i < mesh.vertexCount; i++) uvs[c].Add(mesh.m_UVs[c] != null ? mesh.m_UVs[c][i] : Vector4.zero);
                }
                var indices = Array.ConvertAll(mesh.GetIndices(part.subMeshIndex), i => i + offset);
                if (mergeSubMeshes) merged.AddRange(indices);
                else subMeshes.Add(new SubMesh { indices = indices, topology = mesh.GetTopology(part.subMeshIndex) });
            }

            m_Vertices = vertices.ToArray();
            m_Normals = normals.ToArray();
            for (int c = 0; c < 8; c++) m_UVs[c] = uvs[c]?.ToArray();
            if (mergeSubMeshes) subMeshes.Add(new SubMesh { indices = merged.ToArray(), topology = MeshTopology.Triangles });
            m_SubMeshes = subMeshes.Count > 0 ? subMeshes.ToArray() : new[] { EmptySubMesh() };
            RecalculateBounds();
        }

        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) => new MeshDataArray(new[] { mesh });

        internal override Object CloneObject(Transform parent, bool worldPositionStays)
        {
            var clone = (Mesh)base.CloneObject(parent, worldPositionStays);
            clone.m_Vertices = (Vector3[])m_Vertices.Clone();
            clone.m_Normals = (Vector3[])m_Normals.Clone();
            clone.m_UVs = Array.ConvertAll(m_UVs, c => (Vector4[])c?.Clone());
            clone.m_SubMeshes = Array.ConvertAll(m_SubMeshes, s => new SubMesh { indices = (int[])s.indices.Clone(), topology = s.topology, baseVertex = s.baseVertex });
            return clone;
        }

        void SetVertexPositions(Vector3[] positions)
        {
            if (indexFormat == IndexFormat.UInt16 && positions.Length > k_MaxUInt16Vertices)
            {
                Debug.LogError($"Mesh.vertices is too large. A mesh may not have more than {k_MaxUInt16Vertices} vertices with 16-bit indices.");
                return;
            }
            foreach (var subMesh in m_SubMeshes)
            {
                foreach (int index in subMesh.indices)
                {
                    if (index + subMesh.baseVertex >= positions.Length)
                    {
                        Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                        return;
                    }
                }
            }
            // The other vertex attributes follow the new vertex count.
            if (m_Normals.Length != 0 && m_Normals.Length != positions.Length) Array.Resize(ref m_Normals, positions.Length);
            for (int c = 0; c < 8; c++)
            {
                if (m_UVs[c] != null && m_UVs[c].Length != positions.Length) Array.Resize(ref m_UVs[c], positions.Length);
            }
            m_Vertices = positions;
        }

        void SetUVChannel(int channel, Vector4[] values)
        {
            if (values != null && values.Length != 0 && !CheckVertexArray(values.Length, $"uv{channel}")) return;
            m_UVs[channel] = values == null || values.Length == 0 ? null : values;
        }

        bool CheckVertexArray(int length, string what)
        {
            if (length == m_Vertices.Length) return true;
            Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        void SetSubMeshIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Length)
            {
                Debug.LogError($"Failed setting indices. Submesh index {submesh} is out of bounds.");
                return;
            }
            if (!CheckIndices(indices, topology, baseVertex)) return;
            m_SubMeshes[submesh] = new SubMesh { indices = indices, topology = topology, baseVertex = baseVertex };
            if (calculateBounds) RecalculateBounds();
        }

        bool CheckIndices(int[] indices, MeshTopology topology, int baseVertex)
        {
            int perPrimitive = topology == MeshTopology.Triangles ? 3 : topology == MeshTopology.Quads ? 4 : topology == MeshTopology.Lines ? 2 : 1;
            if (indices.Length % perPrimitive != 0)
            {
                Debug.LogError($"Failed setting indices. The number of supplied indices must be a multiple of {perPrimitive}.");
                return false;
            }
            foreach (int index in indices)
            {
                int vertex = index + baseVertex;
                if (index < 0 || vertex >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return false;
                }
                if (indexFormat == IndexFormat.UInt16 && vertex > k_MaxUInt16Vertices)
                {
                    Debug.LogError("Failed setting triangles. Some indices do not fit in the mesh's 16-bit index format.");
                    return false;
                }
            }
            return true;
        }

        public struct MeshDataArray : IDisposable
        {
            readonly Mesh[] m_Meshes;

            internal MeshDataArray(Mesh[] meshes)
            {
                m_Meshes = meshes;
            }

            public int Length => m_Meshes.Length;

            public MeshData this[int index] => new MeshData(m_Meshes[index]);

            /// <summary>
            /// Does nothing, so a MeshData taken from the array still reads the mesh after Dispose;
            /// Unity releases the data here.
            /// </summary>
            public void Dispose()
            {
            }
        }

        // Reads the mesh it was acquired from.
        public struct MeshData
        {
            readonly Mesh m_Mesh;

            internal MeshData(Mesh mesh)
            {
                m_Mesh = mesh;
            }

            public void GetVertices(NativeArray<Vector3> outVertices) => m_Mesh.m_Vertices.AsSpan().CopyTo(NativeSpan.Of(outVertices));

            public void GetNormals(NativeArray<Vector3> outNormals)
            {
                var target = NativeSpan.Of(outNormals);
                target.Slice(0, m_Mesh.vertexCount).Clear();
                m_Mesh.m_Normals.AsSpan().CopyTo(target);
            }

            // Writes 2, 3 or 4 floats per vertex, from the size of T.
            public void GetUVs<T>(int channel, NativeArray<T> outUVs) where T : struct
            {
                int dimension = Unsafe.SizeOf<T>() / sizeof(float);
                var floats = MemoryMarshal.Cast<byte, float>(NativeSpan.Bytes(outUVs));
                var source = m_Mesh.m_UVs[channel];
                for (int i = 0; i < m_Mesh.vertexCount; i++)
                {
                    var v = source != null ? source[i] : Vector4.zero;
                    var f = floats.Slice(i * dimension, dimension);
                    f[0] = v.x;
                    f[1] = v.y;
                    if (dimension > 2) f[2] = v.z;
                    if (dimension > 3) f[3] = v.w;
                }
            }

            // Writes 16- or 32-bit indices, from the size of T.
            public void GetIndices<T>(NativeArray<T> outIndices, int submesh, bool applyBaseVertex = true) where T : struct
            {
                var indices = m_Mesh.m_SubMeshes[submesh].indices;
                int baseVertex = applyBaseVertex ? m_Mesh.m_SubMeshes[submesh].baseVertex : 0;
                var bytes = NativeSpan.Bytes(outIndices);
                for (int i = 0; i < indices.Length; i++)
                {
                    if (Unsafe.SizeOf<T>() == sizeof(ushort)) MemoryMarshal.Cast<byte, ushort>(bytes)[i] = (ushort)(indices[i] + baseVertex);
                    else MemoryMarshal.Cast<byte, int>(bytes)[i] = indices[i] + baseVertex;
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia
{
    /// <summary>
    /// Intersects a ray with the triangles of a mesh (both faces), read from the mesh when this is created.
    /// </summary>
    public class RayMeshIntersector : IDisposable
    {
        private NativeArray<float3> vertices;
        private NativeArray<int> triangles;
        private NativeList<RaycastHit> hits;

        /// <summary>
        /// The hits of the last ray, closest first. Point and normal are in the mesh's local space;
        /// distance is along the world ray, from its origin.
        /// </summary>
        public NativeArray<RaycastHit> results => hits.AsArray();

        public bool hasAnyHits => hits.Length > 0;

        public RayMeshIntersector(Mesh mesh)
        {
            vertices = MeshVerticesToNativeArray(mesh);
            triangles = new NativeArray<int>(mesh.triangles, Allocator.Persistent);
            // A triangle yields at most one hit, so this capacity keeps AddNoResize in the
            // parallel job from ever running out.
            hits = new NativeList<RaycastHit>(triangles.Length / 3, Allocator.Persistent);
        }

        /// <summary>
        /// Intersects the segment from <paramref name="origin"/> to origin + <paramref name="rayVector"/> (world space)
        /// with the mesh placed by <paramref name="localToWorld"/>.
        /// </summary>
        public void IntersectRayWorld(float3 origin, float3 rayVector, Matrix4x4 localToWorld)
        {
            // The ray is moved into mesh space once, rather than moving every vertex into world
            // space.
            Matrix4x4 worldToLocal = localToWorld.inverse;

            hits.Clear();
            // The origin is mapped as a point and the vector as a direction. The map is affine, so
            // t is the same fraction of the segment in both spaces. That lets distance be t times
            // the world length, whatever the scale.
            var job = new IntersectRayTrianglesJob
            {
                origin = worldToLocal.MultiplyPoint3x4(origin),
                rayVector = worldToLocal.MultiplyVector(rayVector),
                worldRayLength = math.length(rayVector),
                vertices = vertices,
                triangles = triangles,
                hits = hits.AsParallelWriter()
            };
            // All hits must be written before sorting, so the job is completed here.
            job.Schedule(triangles.Length / 3, 64).Complete();

            // The parallel writer adds hits in no fixed order; sorting makes the order closest
            // first.
            hits.AsArray().Sort(new ClosestFirst());
        }

        public void Dispose()
        {
            // The buffers are Persistent allocations, so each intersector must be disposed.
            if (vertices.IsCreated) vertices.Dispose();
            if (triangles.IsCreated) triangles.Dispose();
            if (hits.IsCreated) hits.Dispose();
        }

        internal static NativeArray<float3> MeshVerticesToNativeArray(Mesh mesh)
        {
            Vector3[] meshVertices = mesh.vertices;
            var array = new NativeArray<float3>(meshVertices.Length, Allocator.Persistent);
            for (int i = 0; i < meshVertices.Length; i++)
            {
                array[i] = meshVertices[i];
            }
            return array;
        }

        /// <summary>
        /// Möller–Trumbore, both faces: whether the segment origin + t * segment, t in [0, 1], crosses the triangle abc,
        /// with t and the barycentric weights u (of b) and v (of c) where it does.
        /// </summary>
        internal static bool IntersectSegmentTriangle(float3 origin, float3 segment, float3 a, float3 b, float3 c, out float t, out float u, out float v)
        {
            t = u = v = 0f;
            float3 ab = b - a;
            float3 ac = c - a;
            float3 p = math.cross(segment, ac);
            float determinant = math.dot(ab, p);
            if (determinant == 0f)
            {
                return false; // parallel to the triangle, or a degenerate triangle
            }

            float inverseDeterminant = 1f / determinant;
            float3 fromA = origin - a;
            u = math.dot(fromA, p) * inverseDeterminant;
            if (u < 0f || u > 1f)
            {
                return false;
            }

            float3 q = math.cross(fromA, ab);
            v = math.dot(segment, q) * inverseDeterminant;
            // Checking u + v against 1 keeps the hit inside the third edge; u and v alone only
            // bound two edges.
            if (v < 0f || u + v > 1f)
            {
                return false;
            }

            t = math.dot(ac, q) * inverseDeterminant;
            // Limiting t to [0, 1] makes this a segment test: hits past origin + segment are
            // rejected, not just those behind the origin.
            return t >= 0f && t <= 1f;
        }

        private struct ClosestFirst : IComparer<RaycastHit>
        {
            public int Compare(RaycastHit x, RaycastHit y)
            {
                return x.distance.CompareTo(y.distance);
            }
        }

        [BurstCompile]
        private struct IntersectRayTrianglesJob : IJobParallelFor
        {
            public float3 origin;
            public float3 rayVector;
            public float worldRayLength;
            [ReadOnly] public NativeArray<float3> vertices;
            [ReadOnly] public NativeArray<int> triangles;
            [WriteOnly] public NativeList<RaycastHit>.ParallelWriter hits;

            public void Execute(int triangleIndex)
            {
                // Triangle i uses indices 3i, 3i + 1 and 3i + 2, so the index count must be a
                // multiple of 3.
                float3 a = vertices[triangles[triangleIndex * 3]];
                float3 b = vertices[triangles[triangleIndex * 3 + 1]];
                float3 c = vertices[triangles[triangleIndex * 3 + 2]];

                if (!IntersectSegmentTriangle(origin, rayVector, a, b, c, out float t, out float u, out float v))
                {
                    return;
                }

                // The face normal, turned towards where the ray comes from
                float3 normal = math.normalize(math.cross(b - a, c - a));
                // The face normal points away from the ray's direction, whichever way the triangle
                // is wound.
                if (math.dot(normal, rayVector) > 0f)
                {
                    normal = -normal;
                }

                var hit = new RaycastHit();
                hit.point = origin + t * rayVector;
                hit.normal = normal;
                // For example, a world ray vector of length 10 hit at t = 0.3 gives distance 3.
                hit.distance = t * worldRayLength;
                // The weight of a is whatever u and v leave over, so the three weights sum to 1.
                hit.barycentricCoordinate = new Vector3(1f - u - v, u, v);
                hits.AddNoResize(hit);
            }
        }
    }
}

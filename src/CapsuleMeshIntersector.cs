/*
 * Tests a capsule against each triangle of a mesh that was copied into native arrays at
 * construction, and collects the indices of the triangles lying within the radius of the capsule's
 * segment. IntersectCapsuleWorld clears the result list, runs one parallel job over all triangles
 * and waits for it. Once it returns, results holds only the hits of that call. Each job index
 * moves its triangle into world space, skips degenerate ones and compares the squared
 * segment–triangle distance with the squared radius. The native buffers stay allocated until
 * Dispose.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia
{
    /// <summary>
    /// Finds the triangles of a mesh (read when this is created) that a capsule touches.
    /// </summary>
    public class CapsuleMeshIntersector : IDisposable
    {
        /// <summary>
        /// Mesh vertices in local space; the job moves them into world space with localToWorld on
        /// every call.
        /// </summary>
        private NativeArray<float3> vertices;
        private NativeArray<int> triangles;
        /// <summary>
        /// Its capacity is one slot per triangle, and each triangle adds itself at most once, so
        /// AddNoResize in the job cannot run past the capacity.
        /// </summary>
        private NativeList<int> touchedTriangles;

        /// <summary>
        /// Indices of the triangles (into mesh.triangles / 3) touched by the last capsule.
        /// </summary>
        public NativeArray<int> results => touchedTriangles.AsArray();

        public bool hasResults => touchedTriangles.Length > 0;

        /// <summary>
        /// The mesh is copied once into persistent native memory, so later edits to the mesh are
        /// not seen and Dispose must be called to free the copies.
        /// </summary>
        public CapsuleMeshIntersector(Mesh mesh)
        {
            vertices = RayMeshIntersector.MeshVerticesToNativeArray(mesh);
            triangles = new NativeArray<int>(mesh.triangles, Allocator.Persistent);
            touchedTriangles = new NativeList<int>(triangles.Length / 3, Allocator.Persistent);
        }

        /// <summary>
        /// The capsule is the segment <paramref name="start"/>-<paramref name="end"/> (world space) grown by
        /// <paramref name="radius"/>; the mesh is placed by <paramref name="transform"/>.
        /// </summary>
        public void IntersectCapsuleWorld(float3 start, float3 end, float radius, Transform transform)
        {
            // Without this clear, hits from earlier calls would stay in results, because the job
            // only appends.
            touchedTriangles.Clear();
            var job = new IntersectCapsuleTrianglesJob
            {
                start = start,
                end = end,
                radius = radius,
                localToWorld = transform.localToWorldMatrix,
                vertices = vertices,
                triangles = triangles,
                touchedTriangles = touchedTriangles.AsParallelWriter()
            };
            // Schedules one Execute per triangle in batches of 64 and blocks on Complete, so
            // results can be read as soon as the method returns.
            job.Schedule(triangles.Length / 3, 64).Complete();
        }

        /// <summary>
        /// The IsCreated checks let Dispose run twice, because a disposed NativeArray field reports
        /// IsCreated as false.
        /// </summary>
        public void Dispose()
        {
            if (vertices.IsCreated) vertices.Dispose();
            if (triangles.IsCreated) triangles.Dispose();
            if (touchedTriangles.IsCreated) touchedTriangles.Dispose();
        }

        [BurstCompile]
        private struct IntersectCapsuleTrianglesJob : IJobParallelFor
        {
            public float3 start;
            public float3 end;
            public float radius;
            /// <summary>
            /// Copied from the transform at call time, so moving the transform later does not
            /// affect a finished query.
            /// </summary>
            public float4x4 localToWorld;
            [ReadOnly] public NativeArray<float3> vertices;
            [ReadOnly] public NativeArray<int> triangles;
            [WriteOnly] public NativeList<int>.ParallelWriter touchedTriangles;

            public void Execute(int triangleIndex)
            {
                // Tested in world space, so a scaled transform still gives a round capsule
                float3 a = math.transform(localToWorld, vertices[triangles[triangleIndex * 3]]);
                float3 b = math.transform(localToWorld, vertices[triangles[triangleIndex * 3 + 1]]);
                float3 c = math.transform(localToWorld, vertices[triangles[triangleIndex * 3 + 2]]);

                // A zero cross product means the three corners are collinear or coincide.
                if (math.lengthsq(math.cross(b - a, c - a)) == 0f)
                {
                    return; // degenerate triangle: no surface to touch
                }

                // Comparing squared values avoids a square root; a triangle exactly at the radius
                // still counts as touched.
                if (SegmentTriangleDistanceSq(start, end, a, b, c) <= radius * radius)
                {
                    touchedTriangles.AddNoResize(triangleIndex);
                }
            }

            // Zero when the segment crosses the triangle; otherwise the closest pair lies at an end of the segment
            // against the triangle, or on an edge of the triangle against the segment.
            private static float SegmentTriangleDistanceSq(float3 p, float3 q, float3 a, float3 b, float3 c)
            {
                // The segment is passed as a start plus the full vector q - p; any reported
                // crossing makes the distance zero.
                if (RayMeshIntersector.IntersectSegmentTriangle(p, q - p, a, b, c, out _, out _, out _))
                {
                    return 0f;
                }

                float distanceSq = math.distancesq(p, ClosestPointOnTriangle(p, a, b, c));
                distanceSq = math.min(distanceSq, math.distancesq(q, ClosestPointOnTriangle(q, a, b, c)));
                distanceSq = math.min(distanceSq, SegmentSegmentDistanceSq(p, q, a, b));
                distanceSq = math.min(distanceSq, SegmentSegmentDistanceSq(p, q, b, c));
                distanceSq = math.min(distanceSq, SegmentSegmentDistanceSq(p, q, c, a));
                return distanceSq;
            }

            // Ericson, Real-Time Collision Detection 5.1.5
            private static float3 ClosestPointOnTriangle(float3 p, float3 a, float3 b, float3 c)
            {
                // The Voronoi regions are tested in order: vertex a, vertex b, edge ab, vertex c,
                // edge ac, edge bc, and the interior last. For example, with a=(0,0,0), b=(1,0,0),
                // c=(0,1,0) and p=(-1,-1,0), d1=-1 and d2=-1, so a is returned.
                float3 ab = b - a;
                float3 ac = c - a;
                float3 ap = p - a;
                float d1 = math.dot(ab, ap);
                float d2 = math.dot(ac, ap);
                if (d1 <= 0f && d2 <= 0f) return a;

                float3 bp = p - b;
                float d3 = math.dot(ab, bp);
                float d4 = math.dot(ac, bp);
                if (d3 >= 0f && d4 <= d3) return b;

                float vc = d1 * d4 - d3 * d2;
                if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));

                float3 cp = p - c;
                float d5 = math.dot(ab, cp);
                float d6 = math.dot(ac, cp);
                if (d6 >= 0f && d5 <= d6) return c;

                float vb = d5 * d2 - d1 * d6;
                if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));

                float va = d3 * d6 - d5 * d4;
                if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));

                // Interior case: vb and vc divided by their sum with va are the barycentric
                // weights of b and c.
                float denominator = 1f / (va + vb + vc);
                return a + ab * (vb * denominator) + ac * (vc * denominator);
            }

            // Ericson, Real-Time Collision Detection 5.1.9
            private static float SegmentSegmentDistanceSq(float3 p1, float3 q1, float3 p2, float3 q2)
            {
                // s is the parameter on p1-q1 and t the parameter on p2-q2, both kept in [0, 1].
                // For the parallel segments (0,0,0)-(1,0,0) and (0,1,0)-(1,1,0): a=e=1, b=1,
                // c=f=0, denominator 0, so s=0, t=0, and the result is 1.
                float3 d1 = q1 - p1;
                float3 d2 = q2 - p2;
                float3 r = p1 - p2;
                float a = math.dot(d1, d1);
                float e = math.dot(d2, d2);
                float f = math.dot(d2, r);
                float s, t;

                // Both segments are points, so the result is their squared distance.
                if (a == 0f && e == 0f)
                {
                    return math.dot(r, r);
                }
                // Only the first segment is a point: it is projected onto the second, clamped to
                // its ends.
                if (a == 0f)
                {
                    s = 0f;
                    t = math.saturate(f / e);
                }
                else
                {
                    float c = math.dot(d1, r);
                    if (e == 0f)
                    {
                        t = 0f;
                        s = math.saturate(-c / a);
                    }
                    else
                    {
                        float b = math.dot(d1, d2);
                        float denominator = a * e - b * b;
                        // A zero denominator means parallel segments, where every s gives the same
                        // distance, so s=0 is taken and t follows from it.
                        s = denominator != 0f ? math.saturate((b * f - c * e) / denominator) : 0f;
                        t = (b * s + f) / e;
                        // When t leaves [0, 1], it is clamped to the nearer end and s is
                        // recomputed as the closest point to that end.
                        if (t < 0f)
                        {
                            t = 0f;
                            s = math.saturate(-c / a);
                        }
                        else if (t > 1f)
                        {
                            t = 1f;
                            s = math.saturate((b - c) / a);
                        }
                    }
                }

                return math.distancesq(p1 + d1 * s, p2 + d2 * t);
            }
        }
    }
}

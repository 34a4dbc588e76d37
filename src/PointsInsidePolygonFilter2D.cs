/*
 * Keeps the points that fall inside a polygon, in their input order, using two jobs. A parallel
 * job writes one inside/outside flag per point, and a single-threaded job then walks those flags
 * in index order and appends the kept points to a list. The constructor copies the inputs into
 * TempJob buffers. Call ExecuteFilterJobSync, read filteredPointsArray, then call Dispose soon
 * after, because TempJob allocations are meant to be short-lived.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace Brivatia
{
    /// <summary>
    /// Keeps the points that lie inside a polygon, in their original order.
    /// </summary>
    public class PointsInsidePolygonFilter2D : IDisposable
    {
        private NativeArray<float2> points;
        private NativeArray<float2> polygon;
        private NativeArray<bool> isPointInside;
        private NativeList<float2> filteredPoints;

        /// <summary>
        /// Read this only after ExecuteFilterJobSync has run and before Dispose. Dispose frees the
        /// list this array is taken from.
        /// </summary>
        public NativeArray<float2> filteredPointsArray => filteredPoints.AsArray();

        public PointsInsidePolygonFilter2D(float2[] points, float2[] polygon)
        {
            this.points = new NativeArray<float2>(points, Allocator.TempJob);
            this.polygon = new NativeArray<float2>(polygon, Allocator.TempJob);
            // There is one flag per point, so the parallel job writes only its own slot at each
            // index.
            isPointInside = new NativeArray<bool>(points.Length, Allocator.TempJob);
            // The capacity equals the point count, which covers the case where every point is
            // kept.
            filteredPoints = new NativeList<float2>(points.Length, Allocator.TempJob);
        }

        public void ExecuteFilterJobSync()
        {
            var testJob = new TestPointsInsidePolygonJob
            {
                points = points,
                polygon = polygon,
                isPointInside = isPointInside
            };
            var collectJob = new CollectPointsInsideJob
            {
                points = points,
                isPointInside = isPointInside,
                filteredPoints = filteredPoints
            };

            // The collect job is scheduled on the test job's handle, so it reads the flags only
            // after every flag is written. Complete blocks until both jobs finish.
            JobHandle handle = testJob.Schedule(points.Length, 64);
            handle = collectJob.Schedule(handle);
            handle.Complete();
        }

        public void Dispose()
        {
            if (points.IsCreated) points.Dispose();
            if (polygon.IsCreated) polygon.Dispose();
            if (isPointInside.IsCreated) isPointInside.Dispose();
            if (filteredPoints.IsCreated) filteredPoints.Dispose();
        }

        [BurstCompile]
        private struct TestPointsInsidePolygonJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<float2> points;
            [ReadOnly] public NativeArray<float2> polygon;
            [WriteOnly] public NativeArray<bool> isPointInside;

            public void Execute(int index)
            {
                isPointInside[index] = GeometryUtil.IsPointInsidePolygon(points[index], polygon);
            }
        }

        [BurstCompile]
        private struct CollectPointsInsideJob : IJob
        {
            [ReadOnly] public NativeArray<float2> points;
            [ReadOnly] public NativeArray<bool> isPointInside;
            public NativeList<float2> filteredPoints;

            public void Execute()
            {
                // Clearing first means a repeated run replaces the earlier result instead of
                // appending to it.
                filteredPoints.Clear();
                for (int i = 0; i < points.Length; i++)
                {
                    if (isPointInside[i])
                    {
                        filteredPoints.Add(points[i]);
                    }
                }
            }
        }
    }
}

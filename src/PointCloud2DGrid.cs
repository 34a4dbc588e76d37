/*
 * Fills a rectangle with random points that all stay at least the minimum distance apart, using
 * Bridson's sampling run as one single-threaded job. The constructor only records the bounds and
 * builds the background grid. SetUp must allocate the native buffers before
 * GenerateBlueNoiseDistribution is called, and Reset disposes, rebuilds the grid and reallocates
 * for new bounds. The job fills three buffers: the cell-to-point table for neighbour checks, the
 * indices of points still growing, and the output read through pointArray.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace Brivatia
{
    /// <summary>
    /// A blue noise (Poisson-disc) point cloud over a rectangle: no two points closer than the minimum distance.
    /// Points are generated with Bridson's algorithm over a background grid of cells minDistance / sqrt(2) wide,
    /// so each cell holds at most one point. The same seed gives the same points.
    /// </summary>
    public class PointCloud2DGrid : IDisposable
    {
        public struct BackgroundGrid
        {
            public float2 min;
            public float cellSize;
            public int2 cellCounts;

            public int cellCount => cellCounts.x * cellCounts.y;

            public BackgroundGrid(float2 min, float2 max, float minDistance)
            {
                this.min = min;
                cellSize = minDistance / math.SQRT2;
                // Cells per axis are rounded up, with at least one cell. For example, bounds
                // (0,0)-(10,5) with minDistance 1 give cellSize ≈ 0.7071 and 15 × 8 = 120 cells.
                cellCounts = math.max((int2)math.ceil((max - min) / cellSize), new int2(1));
            }

            public int2 CellOf(float2 position)
            {
                // Clamping puts positions on the max edge, or just past it, into the last cell
                // instead of an index outside the grid.
                return math.clamp((int2)math.floor((position - min) / cellSize), int2.zero, cellCounts - 1);
            }
        }

        // Candidates tried around an active point before it is retired (Bridson's k).
        private const int CandidatesPerPoint = 30;

        public BackgroundGrid grid { get; private set; }

        private float2 min;
        private float2 max;
        private float minDistance;
        private uint seed;

        private NativeArray<int> gridCells;
        /// <summary>
        /// Sized to the cell count, since with one point per cell there can be no more active
        /// points than cells.
        /// </summary>
        private NativeArray<int> activePoints;
        private NativeList<float2> points;

        public NativeArray<float2> pointArray => points.AsArray();

        /// <summary>
        /// No native memory is allocated here, so SetUp or Reset must run before generating.
        /// </summary>
        public PointCloud2DGrid(float2 min, float2 max, float minDistance, uint seed)
        {
            this.seed = seed;
            SetBounds(min, max, minDistance);
        }

        public void SetUp()
        {
            int cellCount = grid.cellCount;
            gridCells = new NativeArray<int>(cellCount, Allocator.Persistent);
            activePoints = new NativeArray<int>(cellCount, Allocator.Persistent);
            points = new NativeList<float2>(cellCount, Allocator.Persistent);
        }

        /// <summary>
        /// The seed is kept, so the same bounds and distance give the same points again.
        /// </summary>
        public void Reset(float2 min, float2 max, float minDistance)
        {
            Dispose();
            SetBounds(min, max, minDistance);
            SetUp();
        }

        /// <summary>
        /// Rewrites the points on every call and blocks until the job completes, so pointArray is
        /// ready when it returns.
        /// </summary>
        public void GenerateBlueNoiseDistribution()
        {
            var job = new GenerateBlueNoiseJob
            {
                grid = grid,
                min = min,
                max = max,
                minDistance = minDistance,
                seed = seed,
                gridCells = gridCells,
                activePoints = activePoints,
                points = points
            };
            job.Schedule().Complete();
        }

        public void Dispose()
        {
            if (gridCells.IsCreated) gridCells.Dispose();
            if (activePoints.IsCreated) activePoints.Dispose();
            if (points.IsCreated) points.Dispose();
        }

        private void SetBounds(float2 min, float2 max, float minDistance)
        {
            this.min = min;
            this.max = max;
            this.minDistance = minDistance;
            grid = new BackgroundGrid(min, max, minDistance);
        }

        [BurstCompile]
        private struct GenerateBlueNoiseJob : IJob
        {
            public BackgroundGrid grid;
            public float2 min;
            public float2 max;
            public float minDistance;
            public uint seed;

            // Index of the point in each cell, -1 when empty
            public NativeArray<int> gridCells;
            public NativeArray<int> activePoints;
            public NativeList<float2> points;

            public void Execute()
            {
                // The cells are reset to -1 and the points cleared, so a repeated run starts from
                // an empty grid.
                for (int i = 0; i < gridCells.Length; i++)
                {
                    gridCells[i] = -1;
                }
                points.Clear();
                int activeCount = 0;

                // Unity.Mathematics.Random needs a non-zero seed.
                var random = new Unity.Mathematics.Random(seed);

                // The first point is uniform over the whole rectangle and starts the active set.
                float2 first = min + new float2(random.NextFloat(), random.NextFloat()) * (max - min);
                activePoints[activeCount++] = AddPoint(first);

                while (activeCount > 0)
                {
                    int activeIndex = random.NextInt(0, activeCount);
                    float2 origin = points[activePoints[activeIndex]];

                    bool foundCandidate = false;
                    for (int k = 0; k < CandidatesPerPoint; k++)
                    {
                        // Uniformly in the annulus between minDistance and twice that around the active point
                        float angle = random.NextFloat() * 2f * math.PI;
                        float radius = minDistance * (1f + random.NextFloat());
                        float2 candidate = origin + radius * new float2(math.cos(angle), math.sin(angle));

                        if (IsFarFromAllPoints(candidate))
                        {
                            activePoints[activeCount++] = AddPoint(candidate);
                            foundCandidate = true;
                            break;
                        }
                    }

                    if (!foundCandidate)
                    {
                        // Retires the point by moving the last active entry into its slot, because
                        // the order of active points does not matter.
                        activePoints[activeIndex] = activePoints[--activeCount];
                    }
                }
            }

            private int AddPoint(float2 position)
            {
                int2 cell = grid.CellOf(position);
                int pointIndex = points.Length;
                points.Add(position);
                // Recording the point's index in its cell lets later candidates find it through
                // their neighbourhood scan.
                gridCells[cell.x + cell.y * grid.cellCounts.x] = pointIndex;
                return pointIndex;
            }

            private bool IsFarFromAllPoints(float2 candidate)
            {
                // Candidates outside the rectangle are rejected, so every point stays within the
                // bounds.
                if (math.any(candidate < min) || math.any(candidate > max))
                {
                    return false;
                }

                // A point closer than minDistance can only be within two cells of the candidate's cell
                int2 cell = grid.CellOf(candidate);
                // With cells minDistance / √2 wide, a point closer than minDistance is at most
                // ⌈√2⌉ = 2 cells away on each axis. That gives a window of up to 5 × 5 cells,
                // clipped to the grid.
                int2 from = math.max(cell - 2, int2.zero);
                int2 to = math.min(cell + 2, grid.cellCounts - 1);
                float minDistanceSq = minDistance * minDistance;
                for (int y = from.y; y <= to.y; y++)
                {
                    for (int x = from.x; x <= to.x; x++)
                    {
                        int pointIndex = gridCells[x + y * grid.cellCounts.x];
                        // The strict comparison accepts a candidate exactly minDistance away.
                        if (pointIndex >= 0 && math.distancesq(points[pointIndex], candidate) < minDistanceSq)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }
    }
}

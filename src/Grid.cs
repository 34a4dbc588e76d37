using Unity.Mathematics;

namespace Brivatia
{
    /// <summary>
    /// Index helpers for the chunk's 3D node grid, stored x fastest, then y, then z.
    /// </summary>
    public static class Grid
    {
        public static int3 IndexToGridPosition(int index, int3 extents)
        {
            // This inverts GridPositionToIndex. E.g. extents (4,3,2) and index 17 give (1, 1, 1),
            // since 1 + 1*4 + 1*12 = 17.
            return new int3(
                index % extents.x,
                (index / extents.x) % extents.y,
                index / (extents.x * extents.y));
        }

        /// <returns>The node index, or -1 when the position is outside the grid.</returns>
        public static int GridPositionToIndex(int3 gridPosition, int3 extents)
        {
            if (math.any(gridPosition < int3.zero) || math.any(gridPosition >= extents))
            {
                return -1;
            }

            return gridPosition.x + gridPosition.y * extents.x + gridPosition.z * extents.x * extents.y;
        }

        /// <summary>
        /// The index of the cell holding a position, for a grid of <paramref name="extents"/> cells spanning
        /// <paramref name="size"/> from <paramref name="min"/>; -1 when the position is outside the grid.
        /// </summary>
        public static int PositionToIndex(float3 position, float3 min, float3 size, int3 extents)
        {
            // floor before the cast makes positions just below min become -1 and fall outside,
            // instead of truncating to cell 0.
            int3 gridPosition = (int3)math.floor((position - min) / size * (float3)extents);
            return GridPositionToIndex(gridPosition, extents);
        }
    }
}

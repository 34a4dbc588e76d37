using System;
using Unity.Collections;
using Unity.Mathematics;

namespace Brivatia
{
    /// <summary>
    /// A full octree stored flat in one NativeArray: depth d holds 8^d nodes starting at index (8^d - 1) / 7,
    /// and the children of node i are 8i + 1 .. 8i + 8. The leaves (at <see cref="depth"/>) cover a 2^depth grid.
    /// </summary>
    public struct NativeOctree<T> : IDisposable where T : struct
    {
        public NativeArray<T> octreeNodes;
        public int depth;

        public NativeOctree(int depth, Allocator allocator)
        {
            this.depth = depth;
            // The start index of depth + 1 equals the node count of depths 0..depth. E.g. depth 2
            // gives (512 - 1) / 7 = 73 = 1 + 8 + 64.
            octreeNodes = new NativeArray<T>(StartingNodeIndexAtDepth(depth + 1), allocator);
        }

        public bool isCreated => octreeNodes.IsCreated;

        public int nodeCount => octreeNodes.Length;

        public static int NodeCountAtDepth(int depth)
        {
            // 8^d as a shift, correct only up to d = 10 (1 << 30). The constructor asks for depth
            // + 1, so depth must be at most 9.
            return 1 << (3 * depth);
        }

        public static int StartingNodeIndexAtDepth(int depth)
        {
            // (8^d - 1) / 7 = 1 + 8 + ... + 8^(d-1). E.g. d = 2 gives 9.
            return (NodeCountAtDepth(depth) - 1) / 7;
        }

        public static int FirstChildIndex(int nodeIndex)
        {
            return nodeIndex * 8 + 1;
        }

        public int GetNodeParentIndex(int nodeIndex)
        {
            // The inverse of FirstChildIndex: children 8i+1 .. 8i+8 all give i. The root has no
            // parent.
            return nodeIndex == 0 ? -1 : (nodeIndex - 1) / 8;
        }

        public bool IsLeafNode(int nodeIndex)
        {
            // Leaves are the last block of the array, so any index from their start is a leaf. No
            // upper bound is checked.
            return nodeIndex >= StartingNodeIndexAtDepth(depth);
        }

        // The cell of the node in the 2^d grid of its own depth d. A child's coordinate is its parent's times two plus its
        // octant (child k = 0..7 of a parent sits at x = bit 0 of k, y = bit 1, z = bit 2), so coord % 2 is the octant
        // within the parent, coord / 2 is the parent's cell, and the leaves map one-to-one to the cells of the leaf grid.
        public int3 GetGridCoordForNode(int nodeIndex)
        {
            int3 coord = int3.zero;
            int bit = 0;
            while (nodeIndex > 0)
            {
                // E.g. node 10: octant (10-1)&7 = 1 adds x = 1, its parent node 1 adds octant 0,
                // giving cell (1,0,0) at depth 2.
                int octant = (nodeIndex - 1) & 7;
                coord += new int3(octant & 1, (octant >> 1) & 1, (octant >> 2) & 1) * (1 << bit);
                nodeIndex = (nodeIndex - 1) >> 3;
                bit++;
            }
            return coord;
        }

        public NativeSlice<T> GetLeafNodeArraySlice()
        {
            // Exactly the last 8^depth entries of octreeNodes.
            return new NativeSlice<T>(octreeNodes, StartingNodeIndexAtDepth(depth), NodeCountAtDepth(depth));
        }

        public void Dispose()
        {
            octreeNodes.Dispose();
        }
    }
}

/*
 * Converts scene sculptor objects into per-node sculpt and style values, and defines the Burst
 * jobs that pack node data, find surface nodes, build spotlight raycasts and trace the grid toward
 * lights. FindSculptors gathers sculptor components and flattens them into a multi-hash-map keyed
 * by parent composite id, with 0 for top-level sculptors. ApplySculptorsJob evaluates that map at
 * every node and writes into the back buffer of the sculptor-state double buffer, which
 * OnSculptorJobsCompleted swaps in once the job has completed. The sculptor and snapshot
 * containers must be created by their setup methods before use and are released by the matching
 * teardowns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Burst;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Burst.Intrinsics;

namespace Brivatia
{
    public partial class SedimentChunk : MonoBehaviour, ITransformChangeListener
    {
        #region Profiler
        /// <summary>
        /// Static markers are shared by every chunk instance; each stage wraps its work in a using
        /// of Auto() so the profiler sample closes when the scope ends, including on an early
        /// return.
        /// </summary>
        static ProfilerMarker s_CalculateNodePashListPerfMarker = new ProfilerMarker("CalculateNodePashList");
        static ProfilerMarker s_BuildSurfaceHullListPerfMarker = new ProfilerMarker("BuildSurfaceHullList");
        static ProfilerMarker s_CalculateFillAmountsPerfMarker = new ProfilerMarker("CalculateFillAmounts");
        static ProfilerMarker s_UpdateDataTexturesPerfMarker = new ProfilerMarker("UpdateDataTextures");
        static ProfilerMarker s_UpdateSpotlightsPerfMarker = new ProfilerMarker("UpdateSpotlights");
        static ProfilerMarker s_UpdateMeshFilterPerfMarker = new ProfilerMarker("UpdateMeshFilter");
        static ProfilerMarker s_FindAllSculptorsPerfMarker = new ProfilerMarker("FindSculptors");
        static ProfilerMarker s_FindOtherChunksPerfMarker = new ProfilerMarker("FindOtherChunks");
        static ProfilerMarker s_ApplySculptorsPerfMarker = new ProfilerMarker("ApplySculptors");
        static ProfilerMarker s_ApplySnapshotPerfMarker = new ProfilerMarker("ApplySnapshot");
        static ProfilerMarker s_ApplyDynamicSnapshotsPerfMarker = new ProfilerMarker("ApplyDynamicSnapshots");
        #endregion

        #region Data Structs

        [System.Serializable]
        public class SnapshotStateData
        {
            public bool fullyMelted;

            /// <summary>
            /// Rather than being a collection of state values, the applied snapshot is now a link to a hierarchy of sculptors
            /// </summary>
            [Tooltip("Reference a set of sculptors here that will be applied to this snapshot")]
            public GameObject sculptorHierarchy;
        }

        /// <summary>
        /// Pairs a node's frozen flag before and after an update so callers can react to
        /// transitions only; a node that stays frozen reports neither becameFrozen nor
        /// becameUnfrozen.
        /// </summary>
        public struct StateChangeInfo
        {
            public int nodeIndex;
            public bool isFrozen;
            public bool wasFrozen;
            public bool becameFrozen => isFrozen && !wasFrozen;
            public bool becameUnfrozen => !isFrozen && wasFrozen;
        }
        #endregion

        #region Sculptors and snapshots

        /// <summary>
        /// Set when the sculptor job is scheduled and cleared when its result is swapped in, so the
        /// double buffer swaps exactly once per scheduled job.
        /// </summary>
        bool sculptorJobsScheduled;

        public SnapshotType currentSnapshotType = SnapshotType.None;

        /// <summary>
        /// Falls back to DefaultSnapshotState whenever the type is not PostInteraction or no
        /// post-interaction snapshot is assigned, so callers always get a snapshot as long as
        /// SetupSnapshot has run.
        /// </summary>
        SnapshotStateData selectedSnapshot => currentSnapshotType == SnapshotType.PostInteraction && postInteractionSnapshot != null ? postInteractionSnapshot : DefaultSnapshotState;

        /// <summary>
        /// Must run before FindSculptors or ResetSculptors, because both use these containers and
        /// allChunkSculptors is reused as scratch space on every search.
        /// </summary>
        void SetupSculptorContainers()
        {
            using var _ = s_SetupSculptorContainersPerfMarker.Auto();

            // The capacity of 16 is only an initial size; single-threaded Add grows the map as
            // more sculptors are found.
            sculptorHierarchy = new NativeParallelMultiHashMap<int, SculptorInfo>(16, Allocator.Persistent);
            allChunkSculptors = new List<SedimentChunkSculptor>();
        }

        void TearDownSculptorContainers()
        {
            // The IsCreated guard makes teardown harmless when setup never ran or teardown is
            // called twice.
            if (sculptorHierarchy.IsCreated)
            {
                sculptorHierarchy.Dispose();
            }
            allChunkSculptors = null;
        }

        void SetupSnapshot()
        {
            using var _ = s_SetupSnapshotsPerfMarker.Auto();

            // The ??= keeps a default snapshot that was assigned or serialized on the component
            // and only creates an empty one when none exists.
            DefaultSnapshotState ??= new SnapshotStateData();
            currentSnapshotSculptors = new NativeParallelMultiHashMap<int, SculptorInfo>(4, Allocator.Persistent);
        }

        void TearDownSnapshot()
        {
            if (currentSnapshotSculptors.IsCreated)
            {
                currentSnapshotSculptors.Dispose();
            }
        }

        /// <summary>
        /// Collects the snapshot sculptors under the selected snapshot's hierarchy, which the dynamic state refresh applies
        /// </summary>
        void RefreshSnapshot()
        {
            // Returns early when SetupSnapshot has not run, so a refresh before setup or after
            // teardown does nothing.
            using var _ = s_RefreshSnapshotPerfMarker.Auto();

            if (!currentSnapshotSculptors.IsCreated)
            {
                return;
            }

            currentSnapshotSculptors.Clear();
            var snapshotRoot = selectedSnapshot.sculptorHierarchy;
            if (snapshotRoot != null)
            {
                // Only Snapshot-mode sculptors are collected at the top level here, while children
                // of a composite under the same root are taken whatever their mode.
                FindSculptors(currentSnapshotSculptors, snapshotRoot, new SedimentChunkSculptor.Mode[] { SedimentChunkSculptor.Mode.Snapshot });
            }
        }

        /// <summary>
        /// Fills the hierarchy with the sculptors of the given modes: under root, or every sculptor allowed for this chunk when root is null.
        /// Top level sculptors go under key 0, the children of a composite sculptor under its id.
        /// </summary>
        void FindSculptors(NativeParallelMultiHashMap<int, SculptorInfo> hierarchy, GameObject root, SedimentChunkSculptor.Mode[] modes)
        {
            // Clears the target map and the shared scratch list first, so each call rebuilds from
            // scratch, and calls with different maps overwrite each other's scratch list.
            using var _ = s_FindAllSculptorsPerfMarker.Auto();

            hierarchy.Clear();
            allChunkSculptors.Clear();
            if (root != null)
            {
                root.GetComponentsInChildren(false, allChunkSculptors);
            }
            else if (Application.isPlaying)
            {
                // In play mode the sediment system supplies the sculptors; in the editor the whole
                // scene is scanned and filtered with AllowedForChunk, which is slower but works
                // without the running system.
                EnvironmentalSedimentSystem.GetAllActiveChunkSculptorsForChunk(this, allChunkSculptors);
            }
            else
            {
                allChunkSculptors.AddRange(FindObjectsOfType<SedimentChunkSculptor>().Where(sculptor => sculptor.AllowedForChunk(this)));
            }
            // Sorting compares sibling index only, so sculptors under different parents are
            // ordered by their position among their own siblings.
            allChunkSculptors.Sort((a, b) => a.transform.GetSiblingIndex() - b.transform.GetSiblingIndex());

            // Values of a key come back newest first, so add in reverse to apply the sculptors in hierarchy order
            for (int i = allChunkSculptors.Count - 1; i >= 0; i--)
            {
                var sculptor = allChunkSculptors[i];
                // Inactive or invalid sculptors are skipped, and so are their entries as children;
                // a composite whose children are all skipped has no values under its id.
                if (!sculptor.isActiveAndEnabled || !sculptor.isValid)
                {
                    continue;
                }

                var parent = sculptor.transform.parent != null ? sculptor.transform.parent.GetComponent<SedimentChunkSculptor>() : null;
                // A child counts as part of a composite only when its parent is a Composite
                // sculptor that was collected in the same search; such children bypass the mode
                // filter and are applied through the parent's shape.
                bool inComposite = parent != null && parent.shape == SedimentChunkSculptor.Shape.Composite && allChunkSculptors.Contains(parent);
                if (!inComposite && Array.IndexOf(modes, sculptor.mode) < 0)
                {
                    continue;
                }

                // The lossy scales are divided per axis, and the smallest absolute ratio is used
                // next, so non-uniform scale gives a conservative single factor.
                float3 sculptorToChunkScale = (float3)sculptor.transform.lossyScale / (float3)transform.lossyScale;
                // The transform maps chunk-local node positions into the sculptor's local space.
                // distanceScale turns sculptor-local distances into multiples of edgeLength: for
                // example, with sculptor scale 2, chunk scale 1 and edgeLength 0.5, a point 1 unit
                // outside a sphere reads as 1*2/0.5 = 4.
                hierarchy.Add(inComposite ? parent.GetInstanceID() : 0, new SculptorInfo
                {
                    sculptorId = sculptor.GetInstanceID(),
                    transform = sculptor.transform.worldToLocalMatrix * transform.localToWorldMatrix,
                    distanceScale = math.cmin(math.abs(sculptorToChunkScale)) / edgeLength,
                    extent = sculptor.boxBounds.extents,
                    radius = sculptor.sphereRadius,
                    operationOnSediment = sculptor.operationOnSediment,
                    shape = sculptor.shape,
                    mode = sculptor.mode,
                    hardness = sculptor.hardness,
                    style = new float3(sculptor.spinStyle, sculptor.scaleStyle, sculptor.shrinkStyle)
                });
            }
        }

        /// <summary>
        /// Binds the current hierarchy and state arrays each time, because the job struct is reused
        /// and the back buffer changes after every swap.
        /// </summary>
        JobHandle ScheduleSculptorJobs(JobHandle dependency)
        {
            using var _ = s_ApplySculptorsPerfMarker.Auto();

            applySculptorsJob.sculptorHierarchy = sculptorHierarchy;
            applySculptorsJob.startFilled = startFilled;
            applySculptorsJob.initialStyle = new float3(initialSpinStyle, initialScaleStyle, initialShrinkStyle);
            applySculptorsJob.nodeStaticStates = nodeStaticStates;
            // The job writes to the back buffer so readers of the front buffer are not disturbed
            // while it runs; the result becomes visible only after OnSculptorJobsCompleted swaps.
            applySculptorsJob.nodeSculptorStates = nodeSculptorStatesDoubleBuffer.backBuffer;
            sculptorJobsScheduled = true;

            // One Execute per node in batches of 16; the returned handle must be completed before
            // OnSculptorJobsCompleted is called.
            return applySculptorsJob.Schedule(nodeCount, 16, dependency);
        }

        void OnSculptorJobsCompleted()
        {
            // Without this flag, calling the completion handler when no job ran would swap in a
            // stale back buffer.
            if (sculptorJobsScheduled)
            {
                sculptorJobsScheduled = false;
                nodeSculptorStatesDoubleBuffer.SwapBuffers();
            }
        }

        /// <summary>
        /// Applies the sculptors found now to the node capacities at once
        /// </summary>
        void ResetSculptors()
        {
            // Returns early before setup, since both the node states and the hierarchy must exist
            // for the job.
            if (!nodeStaticStates.IsCreated || !sculptorHierarchy.IsCreated)
            {
                return;
            }

            // Snapshot-mode sculptors are left out here, and because root is null the search
            // covers every sculptor allowed for this chunk.
            FindSculptors(sculptorHierarchy, null, new SedimentChunkSculptor.Mode[] { SedimentChunkSculptor.Mode.Sculpt, SedimentChunkSculptor.Mode.Style });
            // Completes immediately with no dependency, so the new capacities are ready when this
            // method returns.
            ScheduleSculptorJobs(default).Complete();
            OnSculptorJobsCompleted();
        }

        #endregion

        #region Jobs

        /// <summary>
        /// Packs each node's fill, melt and sculptor values into one 64-bit texel and its style
        /// into a Color32, one Execute per texel.
        /// </summary>
        [BurstCompile]
        private struct UpdateDataTexturesJob : IJobParallelFor
        {
            [ReadOnly] public int3 gridExtents;

            [ReadOnly] public bool canRegrow;
            [ReadOnly] public bool unmeltable;
            [ReadOnly] public float edgeLength;

            [ReadOnly] public NativeArray<NodeSculptorState> nodeSculptorStates;
            [ReadOnly] public NativeArray<NodeDynamicState> nodeDynamicStates;

            [WriteOnly] public NativeArray<v64> sourceFillDataTexture;
            [WriteOnly] public NativeArray<Color32> styleDataTexture;

            public void Execute(int index)
            {
                // A result of -1 means the texel has no node, and the texel is left unwritten.
                int nodeIndex = TextureIndexToNodeIndex(index, gridExtents);

                if (nodeIndex == -1)
                    return;

                var sculptorState = nodeSculptorStates[nodeIndex];
                var dynamicState = nodeDynamicStates[nodeIndex];

                float fillAmount = (float)dynamicState.fillAmount;
                float meltGlow = (float)dynamicState.meltGlow;
                float meltFracture = (float)dynamicState.meltFracture;

                // With regrowth or unmeltable sediment, the third channel carries regrowGlow in
                // place of meltFracture, so the same texture layout serves both cases.
                if (canRegrow || unmeltable)
                    meltFracture = (float)dynamicState.regrowGlow;

                // The first three channels are dynamic grid distances converted to world distance
                // before packing; the fourth is the sculptor distance packed as stored.
                sourceFillDataTexture[index] = new v64(
                    PackFillDistance(GridDistanceToWorldDistance(fillAmount, edgeLength)),
                    PackFillDistance(GridDistanceToWorldDistance(meltGlow, edgeLength)),
                    PackFillDistance(GridDistanceToWorldDistance(meltFracture, edgeLength)),
                    PackFillDistance(sculptorState.sculptorDistance) );
                styleDataTexture[index] = PackSculptorStyle(sculptorState);
            }
        }

        /// <summary>
        /// Refreshes only the three dynamic channels of texels that UpdateDataTexturesJob has
        /// already filled, for frames where the sculptor data has not changed.
        /// </summary>
        [BurstCompile]
        private struct UpdateSourceFillDataTextureJob : IJobParallelFor
        {
            [ReadOnly] public int3 gridExtents;
            [ReadOnly] public bool canRegrow;
            [ReadOnly] public bool unmeltable;
            [ReadOnly] public float edgeLength;

            [ReadOnly] public NativeArray<NodeDynamicState> nodeDynamicStates;
            /// <summary>
            /// Not WriteOnly, because each texel is read back so the sculptor-distance channel
            /// (UShort3) survives the rewrite.
            /// </summary>
            public NativeArray<v64> sourceFillDataTexture;

            public void Execute(int index)
            {
                int nodeIndex = TextureIndexToNodeIndex(index, gridExtents);

                if (nodeIndex == -1)
                    return;

                var dynamicState = nodeDynamicStates[nodeIndex];

                float fillAmount = (float)dynamicState.fillAmount;
                float meltGlow = (float)dynamicState.meltGlow;
                float meltFracture = (float)dynamicState.meltFracture;

                if (canRegrow || unmeltable)
                    meltFracture = (float)dynamicState.regrowGlow;

                var fillData = sourceFillDataTexture[index];
                fillData.UShort0 = PackFillDistance(GridDistanceToWorldDistance(fillAmount, edgeLength));
                fillData.UShort1 = PackFillDistance(GridDistanceToWorldDistance(meltGlow, edgeLength));
                fillData.UShort2 = PackFillDistance(GridDistanceToWorldDistance(meltFracture, edgeLength));
                sourceFillDataTexture[index] = fillData;
            }
        }

        [BurstCompile]
        private static class SculptJobUtils
        {
            /// <summary>
            /// Signed distance from a node to a sculptor shape, negative inside, in multiples of
            /// edgeLength after distanceScale. Composites recurse through their children stored
            /// under their own id.
            /// </summary>
            public static float NodeFillValueRecursive(NativeParallelMultiHashMap<int, SculptorInfo> sculptorHierarchy, SculptorInfo sculptor, float3 nodePosition)
            {
                var samplePos = math.mul(sculptor.transform, new float4(nodePosition, 1)).xyz;

                switch (sculptor.shape)
                {
                    case SedimentChunkSculptor.Shape.Box:
                        // Standard box distance: for extent (1,1,1) and sample (2,0,0),
                        // d=(1,-1,-1) gives length 1 plus cmax 0 = 1 outside; at the centre
                        // d=(-1,-1,-1) gives 0 + (-1) = -1 inside.
                        var d = math.abs(samplePos) - sculptor.extent;
                        float val = (math.length(math.max(d, new float3(0, 0, 0))) + math.cmax(math.min(d, new float3(0, 0, 0))));
                        return val * sculptor.distanceScale;

                    case SedimentChunkSculptor.Shape.Sphere:
                        return (math.length(samplePos) - sculptor.radius) * sculptor.distanceScale;

                    case SedimentChunkSculptor.Shape.Composite:

                        // The first child seeds the result and its own operation is ignored; each
                        // later child is combined with the running value using that child's
                        // operation, in hierarchy order.
                        var enumerator = sculptorHierarchy.GetValuesForKey(sculptor.sculptorId);
                        enumerator.MoveNext();
                        var currSculptor = enumerator.Current;
                        float currentDist = NodeFillValueRecursive(sculptorHierarchy, currSculptor, nodePosition);

                        while(enumerator.MoveNext())
                        {
                            currSculptor = enumerator.Current;
                            var nextDist = NodeFillValueRecursive(sculptorHierarchy, currSculptor, nodePosition);

                            currentDist = ApplyFillOperation(currSculptor.operationOnSediment, currentDist, nextDist);
                        }

                        return currentDist;

                    default:
                        return 0;
                }
            }

            /// <summary>
            /// Operations on signed distances where negative means inside: for a=2 and b=-1, Union
            /// gives -1, Intersection gives 2, and Subtract gives max(2, 1) = 2. Unknown operations
            /// keep a unchanged.
            /// </summary>
            public static float ApplyFillOperation(SedimentChunkSculptor.Operation operation, float a, float b)
            {
                switch (operation)
                {
                    case SedimentChunkSculptor.Operation.Union:
                        return math.min(a, b);
                    case SedimentChunkSculptor.Operation.Intersection:
                        return math.max(a, b);
                    case SedimentChunkSculptor.Operation.Subtract:
                        return math.max(a, -b);
                    default:
                        return a;

                }
            }
        }

        /// <summary>
        /// Apply the sculptors on the hierarchy to every node position on the grid.
        /// </summary>
        [BurstCompile]
        private struct ApplySculptorsJob : IJobParallelFor
        {
            /// <summary>
            /// Keyed by parent id, with 0 holding the top-level sculptors; values come back in the
            /// order FindSculptors arranged.
            /// </summary>
            [ReadOnly] public NativeParallelMultiHashMap<int, SculptorInfo> sculptorHierarchy;
            [ReadOnly] public bool startFilled;
            [ReadOnly] public float3 initialStyle;

            [ReadOnly] public NativeArray<NodeStaticState> nodeStaticStates;
            public NativeArray<NodeSculptorState> nodeSculptorStates;

            /// <summary>
            /// Style weight falls from the full sculptor style deep inside to zero at the shape's
            /// edge, across a border whose width shrinks as hardness approaches 1.
            /// </summary>
            private float3 NodeStyleValueRecursive(SculptorInfo sculptor, NodeStaticState nodeStaticState, NodeSculptorState nodeSculptorState)
            {
                var samplePos = math.mul(sculptor.transform, new float4(nodeStaticState.localPosition, 1)).xyz;

                switch (sculptor.shape)
                {
                    case SedimentChunkSculptor.Shape.Box:
                        {
                            // For extent (2,2,2) and hardness 0.5, the border is 1. At the centre,
                            // d=-1 and smoothstep gives 0, so the full style applies; at x=1.5 the
                            // weight is 0.5, and at the surface it is 0.
                            float borderSize = math.cmin(sculptor.extent) * (1.0f - sculptor.hardness);
                            
                            float3 d = math.abs(samplePos) - sculptor.extent + borderSize;
                            float centerToBorder = (math.length(math.max(d, new float3(0))) + math.cmax(math.min(d, new float3(0))));
                            centerToBorder = 1.0f - math.smoothstep(0, borderSize, centerToBorder);
                            return centerToBorder * sculptor.style;
                        }

                    case SedimentChunkSculptor.Shape.Sphere:
                        {
                            // For radius 2 and hardness 0.5, the border is 1. smoothstep from 0 to
                            // -1 gives 1 at the centre (dist -2), 0.5 at dist -0.5 and 0 on the
                            // surface.
                            float borderSize = sculptor.radius * (1.0f - sculptor.hardness);
                            float dist = math.length(samplePos) - sculptor.radius;
                            dist = math.smoothstep(0, -borderSize, dist);
                            return dist * sculptor.style;
                        }

                    case SedimentChunkSculptor.Shape.Composite:
                        {
                            // As in the fill recursion, the first child seeds the value and later
                            // children are merged with their own operations.
                            var enumerator = sculptorHierarchy.GetValuesForKey(sculptor.sculptorId);
                            enumerator.MoveNext();
                            var currSculptor = enumerator.Current;
                            float3 currentValue = NodeStyleValueRecursive(currSculptor, nodeStaticState, nodeSculptorState);

                            while (enumerator.MoveNext())
                            {
                                currSculptor = enumerator.Current;
                                var nextValue = NodeStyleValueRecursive(currSculptor, nodeStaticState, nodeSculptorState);

                                currentValue = ApplyStyleOperation(currSculptor.operationOnSediment, currentValue, nextValue);
                            }

                            return currentValue;
                        }
                    default:
                        return new float3(0);
                }
            }

            /// <summary>
            /// Style weights are combined per channel: Union takes the larger, Intersection
            /// multiplies, and Subtract removes b but never goes below 0. For example, a=0.8 and
            /// b=0.5 give 0.8, 0.4 and 0.3.
            /// </summary>
            private float3 ApplyStyleOperation(SedimentChunkSculptor.Operation operation, float3 a, float3 b)
            {
                switch (operation)
                {
                    case SedimentChunkSculptor.Operation.Union:
                        return math.max(a, b);
                    case SedimentChunkSculptor.Operation.Intersection:
                        return a * b;
                    case SedimentChunkSculptor.Operation.Subtract:
                        return math.max(new float3(0), a - b);
                    default:
                        return a;

                }
            }

            /// <summary>
            /// We start with a base sculptor distance that is either fully basic (full negative) or empty (full positive)
            /// Then we apply each incoming sculptor, using a min/max to blend with the incoming sculptors
            /// The initial iteration using the startFilled argument will allow for the entire sediment chunk to begin in a filled state.
            /// Different functions will be applied for fill/style, using SDF positive/negative values for actual shape evaluation
            /// </summary>
            public void Execute(int index)
            {
                // The start value is a distance in the same signed convention as the sculptor
                // shapes, below zero when the chunk starts filled and above zero when it starts
                // empty.
                float sculptorDistance = startFilled ? -8 : 8;
                float3 sculptorStyle = initialStyle;

                // Only top-level entries drive the loop; composite children are reached through
                // recursion. Entries in Snapshot mode or any other mode match no case and are
                // skipped.
                var enumerator = sculptorHierarchy.GetValuesForKey(0);
                var nodeStaticState = nodeStaticStates[index];
                var nodeSculptorState = nodeSculptorStates[index];
                
                while (enumerator.MoveNext())
                {
                    var sculptor = enumerator.Current;

                    switch (sculptor.mode)
                    {
                        case SedimentChunkSculptor.Mode.Sculpt:
                            float newSculptorDistance = SculptJobUtils.NodeFillValueRecursive(sculptorHierarchy, sculptor, nodeStaticState.localPosition);

                            sculptorDistance = SculptJobUtils.ApplyFillOperation(sculptor.operationOnSediment, sculptorDistance, newSculptorDistance);

                            break;

                        case SedimentChunkSculptor.Mode.Style:
                            var nodeStyle = NodeStyleValueRecursive(sculptor, nodeStaticState, nodeSculptorState);
                            sculptorStyle = ApplyStyleOperation(sculptor.operationOnSediment, sculptorStyle, nodeStyle);

                            break;

                    }
                }

                // Flips the sign so the stored distance is positive inside the sculpted volume.
                // For example, a filled start of -8 minus a sphere reading -1 at the node gives
                // max(-8, 1) = 1, which is stored as -1.
                sculptorDistance *= -1;

                nodeSculptorState.sculptorDistance = sculptorDistance;
                // Style channels are narrowed to half precision to match the storage of
                // NodeSculptorState.
                nodeSculptorState.spinStyle = (half)sculptorStyle.x;
                nodeSculptorState.scaleStyle = (half)sculptorStyle.y;
                nodeSculptorState.shrinkStyle = (half)sculptorStyle.z;

                nodeSculptorStates[index] = nodeSculptorState;
            }
        }

        /// <summary>
        /// Collects the index of every node that has fill and at least one face neighbour without
        /// fill, so only the boundary of the sediment is processed later.
        /// </summary>
        [BurstCompile]
        internal struct BuildSurfaceHullJob : IJobParallelFor
        {
            [ReadOnly] public int3 gridExtent;
            [ReadOnly] public NativeArray<NodeSculptorState> nodeSculptorStates;
            [ReadOnly] public NativeArray<NodeDynamicState> nodeDynamicStates;
            [WriteOnly] public NativeList<int>.ParallelWriter nodesOnSurfaceHullWriter;

            private bool DoesNodeHaveAnyFill(int3 nodeGridPos)
            {
                int gridIndex = Grid.GridPositionToIndex(nodeGridPos, gridExtent);
                // Positions off the grid give a negative index and count as empty, so filled nodes
                // on the grid border are always on the hull.
                if (gridIndex >= 0)
                {                    
                    var sculptorState = nodeSculptorStates[gridIndex];
                    var dynamicState = nodeDynamicStates[gridIndex];
                    return sculptorState.AbsoluteFill(dynamicState) > 0;
                }
                return false;
            }

            public void Execute(int index)
            {
                var nodeGridPos = Grid.IndexToGridPosition(index, gridExtent);

                if (DoesNodeHaveAnyFill(nodeGridPos))
                {
                    if (!DoesNodeHaveAnyFill(nodeGridPos + new int3(1, 0, 0)) ||
                        !DoesNodeHaveAnyFill(nodeGridPos - new int3(1, 0, 0)) ||
                        !DoesNodeHaveAnyFill(nodeGridPos + new int3(0, 1, 0)) ||
                        !DoesNodeHaveAnyFill(nodeGridPos - new int3(0, 1, 0)) ||
                        !DoesNodeHaveAnyFill(nodeGridPos + new int3(0, 0, 1)) ||
                        !DoesNodeHaveAnyFill(nodeGridPos - new int3(0, 0, 1)))
                    {
                        // AddNoResize requires the list to have enough capacity beforehand; each
                        // node is added at most once, so a capacity of the node count is enough.
                        nodesOnSurfaceHullWriter.AddNoResize(index);
                    }
                }
            }
        }

        /// <summary>
        /// Clears every raycast slot to a default command, so slots that BuildRaycastCommandsJob
        /// does not write this frame do not keep last frame's rays.
        /// </summary>
        [BurstCompile]
        private struct ResetRaycastCommandsJob : IJobParallelFor
        {
            [WriteOnly] public NativeArray<RaycastCommand> raycastCommands;            

            public void Execute(int index)
            {
                raycastCommands[index] = new RaycastCommand();
            }
        }

        /// <summary>
        /// Runs one Execute per surface-hull node, with the count taken from the list when the job
        /// starts, and writes one ray per spotlight from the node toward that light.
        /// </summary>
        [BurstCompile]
        internal struct BuildRaycastCommandsJob : IJobParallelForDefer
        {

            [ReadOnly] public int layerMask;            
            [ReadOnly] public float4x4 chunkWorldMatrix;
            [ReadOnly] public NativeArray<int> surfaceHullNodeIndices;
            [ReadOnly] public NativeArray<NodeStaticState> staticStates;
            [ReadOnly] public NativeArray<SedimentCastSpotlightInfo> meltSpotlights;
            [ReadOnly] public NativeArray<SedimentCastSpotlightInfo> freezeSpotlights;

            /// <summary>
            /// Writes land at spotlight-major offsets rather than at the job index, so the
            /// parallel-for index restriction is disabled.
            /// </summary>
            [NativeDisableParallelForRestriction, WriteOnly] public NativeArray<RaycastCommand> raycastCommands;

            public void Execute(int index)
            {
                int surfaceIndex = surfaceHullNodeIndices[index];
                var staticState = staticStates[surfaceIndex];

                float3 nodeWorldPosition = math.transform(chunkWorldMatrix, staticState.localPosition);

                // When any freeze spotlights exist, only freeze rays are built this frame and melt
                // spotlights are ignored.
                if (freezeSpotlights.Length > 0)
                {
                    for (int i = 0; i < freezeSpotlights.Length;)
                    {
                        // Spotlights past MaxPendingSpotlightsPerFrame are dropped, so the command
                        // buffer needs that many slots per node.
                        if (i >= MaxPendingSpotlightsPerFrame)
                            break;
                        
                        // The light vector is found in chunk-local space and rotated into world
                        // space, so the ray length also includes the chunk's rotation and scale.
                        float3 source = freezeSpotlights[i].lightOrigin - staticState.localPosition;
                        float3 voxelToLightDirectionWorld = math.rotate(chunkWorldMatrix, source);
                        // The buffer is laid out as one block of node-count slots per spotlight:
                        // with 1000 nodes, spotlight 2 and node 37, the command goes to slot 2037.
                        int bufferIndex = i * staticStates.Length + surfaceIndex;

                        raycastCommands[bufferIndex] = new RaycastCommand(nodeWorldPosition, math.normalize(voxelToLightDirectionWorld), 
                            math.length(voxelToLightDirectionWorld), layerMask);
                        i++;
                    }
                }
                else
                {
                    for (int i = 0; i < meltSpotlights.Length; i ++)
                    {
                        if (i >= MaxPendingSpotlightsPerFrame)
                            break;
                        
                        // Uses the same layout and length limit as the freeze branch, so the
                        // raycast results can be read with the same index formula whichever
                        // spotlight list was used.
                        float3 source = meltSpotlights[i].lightOrigin - staticState.localPosition;
                        float3 voxelToLightDirectionWorld = math.rotate(chunkWorldMatrix, source);
                        int bufferIndex = i * staticStates.Length + surfaceIndex;

                        raycastCommands[bufferIndex] = new RaycastCommand(nodeWorldPosition, math.normalize(voxelToLightDirectionWorld), 
                            math.length(voxelToLightDirectionWorld), layerMask);
                    }
                }
            }
        }

        [BurstCompile]
        internal partial struct UpdateFillAmountsJob : IJobParallelFor
        {
            /// <summary>
            /// Per-frame settings for the fill update; the Execute that uses them is defined in
            /// another part of this partial struct.
            /// </summary>
            [ReadOnly] public float fillDelta;
            [ReadOnly] public float edgeLength;
            [ReadOnly] public int3 gridExtent;
            [ReadOnly] public float glowCooldownElapsed;
            [ReadOnly] public float fractureCooldownElapsed;
            [ReadOnly] public float regrowGlowCooldownElapsed;

            [ReadOnly] public float meltGlowMin;
            [ReadOnly] public float meltFractureMin;
            [ReadOnly] public float regrowGlowMin;

            [ReadOnly] public bool canRefill;
            [ReadOnly] public bool unmeltable;

            [ReadOnly] public float refillDelta;
            [ReadOnly] public float deltaTime;
            [ReadOnly] public float preventRefillTime;
            [ReadOnly] public bool allowRefillFromEmpty;

            [ReadOnly] public NativeList<SedimentCastSpotlightInfo> meltSpotlights;
            [ReadOnly] public NativeList<SedimentCastSpotlightInfo> freezeSpotlights;
            [ReadOnly] public NativeArray<RaycastHit> raycastResults;
            [ReadOnly] public NativeArray<NodeStaticState> nodeStaticStates;
            [ReadOnly] public NativeArray<NodeSculptorState> nodeSculptorStates;
            /// <summary>
            /// Neighbour and ray tests read last frame's states while new values go to
            /// nodeDynamicStates, so the result does not depend on the order in which nodes are
            /// processed.
            /// </summary>
            [ReadOnly] public NativeArray<NodeDynamicState> prevDynamicStates;
            [WriteOnly] public NativeArray<NodeDynamicState> nodeDynamicStates;
            [WriteOnly] public NativeList<FillChangeInfo>.ParallelWriter fillChanges;
            [WriteOnly] public NativeList<StateChangeInfo>.ParallelWriter stateChanges;

            /// <summary>
            /// A position is on the grid when GridPositionToIndex gives a non-negative index.
            /// </summary>
            private bool IsPositionOnGrid(int3 gridPosition) => Grid.GridPositionToIndex(gridPosition, gridExtent) > -1;

            /// <summary>
            /// Returns the index of the first voxel on the way to the given light that has any fill.
            /// </summary>
            internal int FindIndexOfFirstVoxelWithFill(int startingNodeIndex, float3 startPointBias,
                float3 voxelToLight, float3 lightPosition)
            {
                // Converts the light position into a node index over the chunk-local grid bounds,
                // from 0 to edgeLength times the extent.
                int lightNodeIndex = Grid.PositionToIndex(lightPosition, float3.zero, new float3(edgeLength) * gridExtent, gridExtent);
                // A node sharing its cell with the light has nothing in between, so it reports no
                // blocker.
                if (startingNodeIndex == lightNodeIndex)
                    return -1;

                var node = nodeStaticStates[startingNodeIndex];
                var segClamp = math.clamp(startPointBias, -1f, 1f);
                // Offsets the start point by just under half an edge length per axis, so the
                // shifted point stays inside the starting node's cell.
                var bias = 0.499f * edgeLength * segClamp;
                
                var gridPosition = node.gridPosition;

                float3 voxelPos = node.localPosition + bias;
                var voxelToLightVector = lightPosition - voxelPos;
                var perVoxelGradient = new int3(math.sign(voxelToLightVector));
                // Grid traversal along the voxel-to-light line: each component is the parametric
                // step needed to cross one cell on that axis, and it is signed like the direction.
                var distanceToVoxelEdges = new float3(edgeLength) / voxelToLightVector;
                var voxelOffset = distanceToVoxelEdges * (new float3(1f) - math.frac(voxelPos / edgeLength));
                // The first crossing on each axis uses the remaining fraction of the cell in the
                // travel direction: 1 minus frac when moving positive, frac when moving negative.
                var distancesToVoxelEdges = math.select(distanceToVoxelEdges * math.frac(voxelPos / edgeLength), voxelOffset, (perVoxelGradient > int3.zero));
                // NaN components, which can occur when an axis has no movement, are set to
                // MaxValue so that axis is never chosen as the next crossing.
                distancesToVoxelEdges = math.select(distancesToVoxelEdges, float.MaxValue, math.isnan(distancesToVoxelEdges));

                while (IsPositionOnGrid(gridPosition))
                {
                    var absDistancesToVoxelUpdates = math.abs(distancesToVoxelEdges);
                    // Gives 1 on every axis whose remaining distance equals the smallest one and 0
                    // elsewhere, so ties step diagonally across several axes at once.
                    var minDistanceToVoxelEdges = new float3(1f) - math.sign(absDistancesToVoxelUpdates - new float3(math.cmin(absDistancesToVoxelUpdates)));
                    var minOnAxes = new int3(minDistanceToVoxelEdges);

                    gridPosition += perVoxelGradient * minOnAxes;
                    // Each axis that stepped moves its next crossing one cell further along the
                    // line.
                    distancesToVoxelEdges += distanceToVoxelEdges * minDistanceToVoxelEdges;

                    if (!IsPositionOnGrid(gridPosition))
                        return -1;

                    int nodeIndex = Grid.GridPositionToIndex(gridPosition, gridExtent);

                    if (nodeIndex < 0 || nodeIndex >= prevDynamicStates.Length)
                        return -1;

                    var newNodeStaticState = nodeStaticStates[nodeIndex];
                    var newNodeSculptorState = nodeSculptorStates[nodeIndex];
                    var newNodeDynamicState = prevDynamicStates[nodeIndex];

                    // A step that lands back on the start node is treated as no blocker.
                    if (math.all(newNodeStaticState.gridPosition == node.gridPosition))
                        return -1; //We never want to hit our own node

                    if (newNodeSculptorState.AbsoluteFill(newNodeDynamicState) > 0f)     //If we've hit a non-empty voxel, return its node index
                        return nodeIndex;

                    // Reaching the light's cell without hitting fill ends the walk, so no blocker
                    // is reported.
                    if (nodeIndex == lightNodeIndex)
                        break;
                }
                return -1;
            }
            /// <summary>
            /// In 3D a single higher voxel may block a grid voxel from being considered.
            /// To allow blocker voxels to have an effect, we will check all one-voxel offsets along the voxel-to-light axes,
            /// and disallow the check if a blocker voxel is preventing an adjacent voxel from being considered.
            /// </summary>
            internal int FindIndexOfFirstVoxelWithFillBiased(int startingNodeIndex,
                float3 voxelToLight, float3 voxelToLightDirection, float3 lightPosition)
            {
                // First traces from the node centre; when that ray finds nothing, the node is
                // unblocked and no biased rays are traced.
                int baseIndex = FindIndexOfFirstVoxelWithFill(startingNodeIndex, float3.zero, voxelToLight, lightPosition);
                if (baseIndex >= 0)
                {
                    float3 sign = math.sign(voxelToLight);
                    const int dimensionCount = 3;
                    for (int i = 0; i < dimensionCount; i ++)
                    {
                        float3 biasDirection = float3.zero;
                        // Shifts the start almost half a voxel toward the light on one axis at a
                        // time; an axis with zero direction gives zero shift, so that trace
                        // repeats the centre ray.
                        biasDirection[i] = sign[i];
                        int testIndex = FindIndexOfFirstVoxelWithFill(startingNodeIndex, biasDirection, voxelToLight, lightPosition);
                        // If any shifted ray reaches the light unblocked, the node counts as lit.
                        // A node is reported blocked only when the centre ray and all three
                        // shifted rays hit fill.
                        if (testIndex < 0)
                            return -1;
                    }
                }

                return baseIndex;
            }

            internal bool IsNodeWithinSpotlightCone(SedimentCastSpotlightInfo spotlight, NodeStaticState nodeStaticState, 
                out float3 lightToNode, out float3 lightToNodeDirection)
            {
                lightToNode = (float3)nodeStaticState.localPosition - spotlight.lightOrigin;
                //lightPosition is relative to the chunk transform, same as the node world position
                //this means that our spotlights must be transformed from world to local space before
                //passing them in to begin computation
                //lightDirection is already normalized, so don't renormalize unless we move the sediment chunk
                //and recalculate light direction
                lightToNodeDirection = float3.zero;
                if (math.lengthsq(lightToNode) > math.EPSILON)
                    lightToNodeDirection = math.normalize(lightToNode);

                float squaredMaxDistance = spotlight.maxDistance * spotlight.maxDistance;
                // A node is inside when its angle from the light axis is within the half angle and
                // it is nearer than maxDistance. With a 30° half angle (cosine about 0.866), a
                // node 45° off the axis (dot about 0.707) is outside. A node exactly at the origin
                // has a zero direction and a dot of 0.
                return math.dot(spotlight.lightDirection, lightToNodeDirection) > spotlight.spotHalfAngleCosineSpace &&
                    math.lengthsq(lightToNode) < squaredMaxDistance;
            }

            /// <summary>
            /// A neighbour can supply refill only when it is on the grid, not frozen and completely
            /// full, and, unless ignoreMaxFill is set, has a positive maxFill.
            /// </summary>
            private bool CanRefillFromNode(int3 nodeGridPosition, bool ignoreMaxFill)
            {
                var gridIndex = Grid.GridPositionToIndex(nodeGridPosition, gridExtent);
                if (gridIndex > -1)
                {
                    var dynamicState = prevDynamicStates[gridIndex];
                    var sculptorState = nodeSculptorStates[gridIndex];

                    if (dynamicState.isFrozen)
                        return false;
                    if ((float)dynamicState.fillAmount < 1)
                        return false;
                    //if node is maxed out, it can't refill
                    if (!ignoreMaxFill && sculptorState.maxFill <= 0)
                        return false;

                    return true;
                }
                return false;
            }

            /// <summary>
            /// Refill applies only to nodes that are not full. It scales refillDelta by the number
            /// of full neighbours over 3, capped at 1.
            /// </summary>
            private float RefillAmount(float fillAmount, NodeStaticState staticState, NodeSculptorState sculptorState)
            {
                if (fillAmount < 1)
                {
                    // Allowing refill from empty acts as if three neighbours were available, which
                    // gives the full rate.
                    int source = 3;
                    if (!allowRefillFromEmpty)
                    {
                        source = 0;
                        var gridPosition = staticState.gridPosition;
                        // A node whose own maxFill is not positive ignores the neighbours' maxFill
                        // check, so it can draw from any full, unfrozen neighbour.
                        bool ignoreMaxFill = sculptorState.maxFill <= 0;

                        source += CanRefillFromNode(gridPosition + new int3(1, 0, 0), ignoreMaxFill) ? 1 : 0;
                        source += CanRefillFromNode(gridPosition - new int3(1, 0, 0), ignoreMaxFill) ? 1 : 0;

                        source += CanRefillFromNode(gridPosition + new int3(0, 1, 0), ignoreMaxFill) ? 1 : 0;
                        source += CanRefillFromNode(gridPosition - new int3(0, 1, 0), ignoreMaxFill) ? 1 : 0;

                        source += CanRefillFromNode(gridPosition + new int3(0, 0, 1), ignoreMaxFill) ? 1 : 0;
                        source += CanRefillFromNode(gridPosition - new int3(0, 0, 1), ignoreMaxFill) ? 1 : 0;
                    }

                    if (source > 0)
                    {
                        // For example, 2 qualifying neighbours give 2/3 of refillDelta, while 4 or
                        // more are capped at 1. With no qualifying neighbour, the method returns
                        // 0.
                        float refillScale = math.saturate(source / 3f);
                        return refillDelta * refillScale;
                    }
                }

                return 0;
            }
        }

        #endregion
    }
}

/*
 * Defines the per-node data of a sediment chunk and the jobs that create and advance it.
 * SetupNativeContainersJob allocates raw persistent buffers for one static and two dynamic state
 * arrays. RefreshStaticStatesJob fills the static array with grid cells, cell-centre positions and
 * random scales, and RefreshDynamicStatesJob derives each node's starting fill from the root
 * sculptors and writes it to both dynamic arrays. Each update, UpdateFillAmountsJob reads the
 * previous dynamic state, applies freeze and melt spotlights, glow decay and refill, writes the
 * new state, and appends freeze-state and fill changes to lists. UpdateFreezeParticlesEmissionJob
 * and UpdateMeltParticleEmitCooldownsJob then turn those lists into particle emissions.
 */
using System;
using DelaunatorSharp;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using static Brivatia.QueryMethods;
using float2 = Unity.Mathematics.float2;
using float3 = Unity.Mathematics.float3;
using float4 = Unity.Mathematics.float4;
using float4x4 = Unity.Mathematics.float4x4;
using half = Unity.Mathematics.half;
using int2 = Unity.Mathematics.int2;
using int3 = Unity.Mathematics.int3;

namespace Brivatia
{
    public partial class SedimentChunk : MonoBehaviour, ITransformChangeListener
    {
        #region Data Structures

        /// <summary>
        /// Per-node data that stays fixed once RefreshStaticStatesJob has run: the integer grid
        /// cell, the cell centre in chunk-local units and a random per-axis scale. Position and
        /// scale are stored as half3, which keeps 11 significant bits, so large coordinates round
        /// coarsely.
        /// </summary>
        [BurstCompile]
        public struct NodeStaticState
        {
            public int3 gridPosition;
            public half3 localPosition;
            public half3 initialScale;
        }

        /// <summary>
        /// Per-node state that UpdateFillAmountsJob rewrites each update: fill in 0..1, the refill
        /// delay timer, three glow and fracture values that decay toward configured minimums, and
        /// the freeze flag.
        /// </summary>
        public struct NodeDynamicState
        {
            public half fillAmount;
            /// <summary>
            /// Counts up by deltaTime only while the node is neither lit by a melt spotlight nor
            /// frozen; refill starts once it reaches preventRefillTime.
            /// </summary>
            public float preventRefillTimer;
            public half meltGlow;
            public half meltFracture;
            public half regrowGlow;
            public bool isFrozen;
        }

        [BurstCompile]
        public struct NodeSculptorState
        {
            public float sculptorDistance;
            public half spinStyle;
            public half scaleStyle;
            public half shrinkStyle;

            /// <summary>
            /// math.step(0, x) gives 1 when sculptorDistance is zero or positive and 0 when it is
            /// negative.
            /// </summary>
            public float maxFill => math.step(0, sculptorDistance);

            /// <summary>
            /// Fill after the sculptor mask, clamped to 0..1. Fill 0.6 gives 0.6 at distance 0.2
            /// and 0 at distance -0.1, so nodes with a negative distance never count as filled when
            /// changes are tracked or freeze changes are reported.
            /// </summary>
            public float AbsoluteFill(float fillAmount)
            {
                return math.saturate(fillAmount * maxFill);
            }
            public float AbsoluteFill(NodeDynamicState dynamicState)
            {
                return AbsoluteFill(dynamicState.fillAmount);
            }
        }

        internal struct OctreeNode
        {
            public int3 origin;
            public int3 size;
            public int3 minNodePos;
            public int3 maxNodePos;
        }

        internal struct OctreeNodeDynamicState
        {
            public int3 maxNodeWithFill;
            public int3 minNodeWithFill;
            public float fillAmount;
        }

        internal struct SegmentInfo
        {
            public int firstIndex;
            public int lastIndex;
            public int3 minGridPos;
            public int3 maxGridPos;
        }

        /// <summary>
        /// One node's change from UpdateFillAmountsJob in masked (AbsoluteFill) terms: fillChange =
        /// newFill - prevFill, which is never zero in the entries that job adds, and a negative
        /// value means fill was lost.
        /// </summary>
        public struct FillChangeInfo
        {
            public int nodeIndex;
            public float fillChange;
            public float prevFill;
            public float newFill;
        }

        /// <summary>
        /// Request for one melt particle at nodeIndex; currentFill holds the node's fill before the
        /// change that triggered it, and one change can produce several requests.
        /// </summary>
        private struct EmitParticleInstruction
        {
            public int nodeIndex;
            public float currentFill;
        }

        internal struct ColliderInstruction
        {
            public float3 center;
            public float3 size;
            public int id;
            public bool enabled;
        }

        internal enum FillDataTextureState
        {
            Changed,
            Propagating,
            Idle
        }

        private struct GeneratedTriangle
        {
            public float3 vertexA;
            public float3 vertexB;
            public float3 vertexC;
            public float3 normalA;
            public float3 normalB;
            public float3 normalC;
            public float2 uv0A;
            public float2 uv0B;
            public float2 uv0C;
        }

        public struct QueryObb
        {
            public float3 center;
            public quaternion rotation;
            public float3 extents;
        }

        /// <summary>
        /// Snapshot of one sculptor as stored in the hierarchy map; RefreshDynamicStatesJob folds
        /// the sculptors under key 0 into a node's fill through operationOnSediment.
        /// </summary>
        private struct SculptorInfo
        {
            public int sculptorId;
            public float4x4 transform;
            public float distanceScale;
            public float3 extent;
            public float radius;
            public SedimentChunkSculptor.Operation operationOnSediment;
            public SedimentChunkSculptor.Shape shape;
            public SedimentChunkSculptor.Mode mode;
            public float hardness;
            public float3 style;
        }

        public enum SnapshotType
        {
            None,
            Default,
            PostInteraction
        }
        #endregion

        #region Jobs

        /// <summary>
        /// Allocates three raw Allocator.Persistent buffers of nodeCount elements and returns their
        /// addresses through nodeNativeContainersIntPtrs: slot 0 holds NodeStaticState, and slots 1
        /// and 2 each hold a separate NodeDynamicState buffer. The array needs at least three
        /// elements. UnsafeUtility.Malloc does not zero memory, and nothing here frees it, so
        /// whoever takes the pointers must release them with UnsafeUtility.Free and
        /// Allocator.Persistent.
        /// </summary>
        private struct SetupNativeContainersJob : IJob
        {
            public int nodeCount;
            public NativeArray<IntPtr> nodeNativeContainersIntPtrs;

            public unsafe void Execute()
            {
                var nodeStaticStates = (NodeStaticState*)UnsafeUtility.Malloc(nodeCount * sizeof(NodeStaticState), UnsafeUtility.AlignOf<NodeStaticState>(), Allocator.Persistent);
                nodeNativeContainersIntPtrs[0] = (IntPtr)nodeStaticStates;
                var nodeDynamicStates = (NodeDynamicState*)UnsafeUtility.Malloc(nodeCount * sizeof(NodeDynamicState), UnsafeUtility.AlignOf<NodeDynamicState>(), Allocator.Persistent);
                nodeNativeContainersIntPtrs[1] = (IntPtr)nodeDynamicStates;
                nodeDynamicStates = (NodeDynamicState*)UnsafeUtility.Malloc(nodeCount * sizeof(NodeDynamicState), UnsafeUtility.AlignOf<NodeDynamicState>(), Allocator.Persistent);
                nodeNativeContainersIntPtrs[2] = (IntPtr)nodeDynamicStates;
            }
        }

        /// <summary>
        /// Builds one node's static state per index. The random stream is seeded from index +
        /// randomSeed, so the same seed reproduces every node's scale.
        /// </summary>
        [BurstCompile]
        private struct RefreshStaticStatesJob : IJobParallelFor
        {
            [ReadOnly] public uint randomSeed;
            [ReadOnly] public float edgeLength;
            [ReadOnly] public int3 gridExtent;
            [ReadOnly] public float3 scaleRandomisation;

            [ReadOnly] public bool startFilled;
            [ReadOnly] public float initialSpinStyle;
            [ReadOnly] public float initialScaleStyle;
            [ReadOnly] public float initialShrinkStyle;

            [WriteOnly] public NativeArray<NodeStaticState> nodeStaticStates;

            public void Execute(int index)
            {
                var random = Unity.Mathematics.Random.CreateFromIndex((uint)index + randomSeed);
                var gridPosition = Grid.IndexToGridPosition(index, gridExtent);
                // Cell centre in local units: grid cell (2, 0, 1) with edgeLength 0.5 gives (1.25,
                // 0.25, 0.75).
                var localPosition = (float3)(gridPosition) * edgeLength + edgeLength * 0.5f;
                // initialScale is drawn uniformly per axis between 1 and scaleRandomisation, so a
                // scaleRandomisation of (1, 1, 1) gives unit scale.
                var nodeStaticState = new NodeStaticState
                {
                    gridPosition = gridPosition,
                    localPosition = (half3)localPosition,
                    initialScale = (half3)random.NextFloat3(new float3(1), scaleRandomisation),
                };
                nodeStaticStates[index] = nodeStaticState;
            }
        }

        /// <summary>
        /// Computes each node's starting fill from the sculptor snapshot and writes the same state
        /// to both dynamic buffers, so the first fill update reads a consistent previous state.
        /// </summary>
        [BurstCompile]
        private struct RefreshDynamicStatesJob : IJobParallelFor
        {
            [ReadOnly] public bool fullyMelted;

            [ReadOnly] public NativeArray<NodeStaticState> nodeStaticStates;
            [ReadOnly] public NativeParallelMultiHashMap<int, SculptorInfo> snapshotSculptorHierarchy;

            [WriteOnly] public NativeArray<NodeDynamicState> nodeDynamicStatesA;
            [WriteOnly] public NativeArray<NodeDynamicState> nodeDynamicStatesB;

            public void Execute(int index)
            {
                // Starts at 8 when fully melted and at -8 otherwise, so a node that no root
                // sculptor affects ends fully empty or fully filled.
                var fillValue = fullyMelted ? 8f : -8f;

                // Key 0 lists the root sculptors. NodeFillValueRecursive receives the whole map to
                // evaluate each root at the node centre, and ApplyFillOperation folds the results
                // in the order the map enumerates them.
                var sculptorsEnumerator = snapshotSculptorHierarchy.GetValuesForKey(0);
                var nodeStaticState = nodeStaticStates[index];
                while (sculptorsEnumerator.MoveNext())
                {
                    var sculptorInfo = sculptorsEnumerator.Current;
                    var v = SculptJobUtils.NodeFillValueRecursive(snapshotSculptorHierarchy, sculptorInfo, nodeStaticState.localPosition);
                    fillValue = SculptJobUtils.ApplyFillOperation(sculptorInfo.operationOnSediment, fillValue, v);
                }

                // After negation, fill = saturate(value + 0.5). With no sculptors, -8 becomes 8
                // and gives fill 1; when fully melted, 8 becomes -8 and gives 0; a value of 0
                // lands at 0.5.
                fillValue = -fillValue;

                // Glow and fracture start at half.MinValue / 2, far below any minimum, so the
                // first update's math.max against the glow and fracture minimums lifts them to
                // those minimums.
                var nodeDynamicState = new NodeDynamicState
                {
                    fillAmount = (half)math.saturate(fillValue + 0.5f),
                    preventRefillTimer = 0,
                    meltGlow = (half)(half.MinValue / 2),
                    meltFracture = (half)(half.MinValue / 2),
                    regrowGlow = (half)(half.MinValue / 2),
                    isFrozen = false
                };

                nodeDynamicStatesA[index] = nodeDynamicState;
                nodeDynamicStatesB[index] = nodeDynamicState;
            }
        }

        internal partial struct UpdateFillAmountsJob : IJobParallelFor
        {
            /// <summary>
            /// Advances one node from prevDynamicStates into nodeDynamicStates. The steps run in
            /// order: freeze spotlights, melt spotlights, fill loss, freeze-change reporting, glow
            /// decay and re-ignition, refill, and a fill-change record. stateChanges and
            /// fillChanges use AddNoResize, and each node adds at most one entry to each list, so
            /// their capacity must cover the node count.
            /// </summary>
            public void Execute(int index)
            {
                var nodeStaticState = nodeStaticStates[index];
                var nodeSculptorState = nodeSculptorStates[index];
                var prevDynamicState = prevDynamicStates[index];

                var meltAmount = 0f;
                var isFrozen = prevDynamicState.isFrozen;
                var forceFreezeUpdate = false;

                // Freezing is checked only for nodes that had fill. This loop only ever sets the
                // frozen flag and never clears it; only a melt spotlight clears it below.
                if ((float)prevDynamicState.fillAmount > 0)
                {
                    for (var i = 0; i < freezeSpotlights.Length; i++)
                    {
                        var spotlight = freezeSpotlights[i];
                        var hitByShadow = false;
                        // Raycast results exist only for the first MaxPendingSpotlightsPerFrame
                        // spotlights and are laid out spotlight by spotlight: in a 1000-node
                        // chunk, spotlight 2 reads node 5 at 2*1000+5 = 2005. A positive hit
                        // distance marks the node as shadowed from that light.
                        if (raycastResults.Length > 0 && i < MaxPendingSpotlightsPerFrame)
                        {
                            var spotlightRaycastResultIndex = i * nodeStaticStates.Length + index;
                            hitByShadow = raycastResults[spotlightRaycastResultIndex].distance > 0;
                        }
                        if (!hitByShadow && IsNodeWithinSpotlightCone(spotlight, nodeStaticState, out var biasedShadowSpaceNodeCenter, out var perimeterDir))
                        {
                            // A negative index from FindIndexOfFirstVoxelWithFillBiased freezes
                            // the node, and forceFreezeUpdate makes an already frozen node still
                            // report a state change.
                            if (FindIndexOfFirstVoxelWithFillBiased(index, -biasedShadowSpaceNodeCenter, -perimeterDir, spotlight.lightOrigin) < 0)
                            {
                                isFrozen = true;
                                forceFreezeUpdate = true;
                            }
                        }
                    }
                }

                bool melting = false;
                bool toggleGlow = false;

                // Runs after the freeze loop, so a node lit by both kinds of spotlight ends this
                // update unfrozen whenever melt is applied to it.
                for (var i = 0; i < meltSpotlights.Length; i++)
                {
                    var spotlight = meltSpotlights[i];
                    var hitByShadow = false;
                    if (raycastResults.Length > 0 && i < MaxPendingSpotlightsPerFrame)
                    {
                        var spotlightRaycastResultIndex = i * nodeStaticStates.Length + index;
                        hitByShadow = raycastResults[spotlightRaycastResultIndex].distance > 0;
                    }
                    if (hitByShadow)
                    {
                        continue;
                    }
                    if (!IsNodeWithinSpotlightCone(spotlight, nodeStaticState, out var biasedShadowSpaceNodeCenter, out var perimeterDir))
                    {
                        continue;
                    }

                    //this voxel is hit by the child spotlight
                    melting = true;
                    // melting and toggleGlow are set for any lit node, even an empty one, and
                    // melting later resets the refill timer. meltAmount grows only for filled
                    // nodes whose biased search returns a negative index.
                    toggleGlow |= !spotlight.disableGlow;
                    if (!((float)prevDynamicState.fillAmount > 0)) continue;
                    if (FindIndexOfFirstVoxelWithFillBiased(index, -biasedShadowSpaceNodeCenter, -perimeterDir, spotlight.lightOrigin) >= 0) continue;

                    var nodeLightLevel = SedimentCastSpotlightUtil.CalculateLimitedInverseSquareFalloff(spotlight, nodeStaticState.localPosition);
                    // Each qualifying spotlight adds fillDelta scaled by its falloff at the node
                    // centre: with fillDelta 0.1 and light levels 1 and 0.5, the node loses 0.15
                    // fill this update.
                    meltAmount += fillDelta * nodeLightLevel;
                    isFrozen = false;
                }

                var newDynamicState = prevDynamicState;

                // Unmeltable sediment keeps its fill, but meltAmount still feeds the regrow glow
                // below.
                if (!unmeltable)
                {
                    //update fill amount
                    newDynamicState.fillAmount = (half)math.saturate((float)prevDynamicState.fillAmount - meltAmount);
                }

                newDynamicState.isFrozen = isFrozen;

                // Uses masked fill, so nodes whose sculptor distance is negative never report
                // freeze changes.
                var visibleSculptor = nodeSculptorState.AbsoluteFill(newDynamicState) > 0;
                var freezeStateChanged = (prevDynamicState.isFrozen != newDynamicState.isFrozen) || forceFreezeUpdate;
                if (visibleSculptor && freezeStateChanged) //before updating glows and stuff
                {
                    var stateChangeInfo = new StateChangeInfo
                    {
                        nodeIndex = index,
                        isFrozen = newDynamicState.isFrozen,
                        wasFrozen = prevDynamicState.isFrozen
                    };
                    stateChanges.AddNoResize(stateChangeInfo);
                }

                //update glows and fractures
                newDynamicState.meltGlow = (half)math.max(meltGlowMin, (float)newDynamicState.meltGlow - glowCooldownElapsed / edgeLength);
                newDynamicState.meltFracture = (half)math.max(meltFractureMin, (float)newDynamicState.meltFracture - fractureCooldownElapsed / edgeLength);
                newDynamicState.regrowGlow = (half)math.max(regrowGlowMin, (float)newDynamicState.regrowGlow - regrowGlowCooldownElapsed / edgeLength);

                if (melting)
                {
                    // cause glows if a spotlight is melting them
                    if (!unmeltable)
                    {
                        if (toggleGlow)
                        {
                            // Both are set from how empty the node now is, overriding the decay
                            // just applied: fill 0.3 gives a glow and fracture of 0.7.
                            newDynamicState.meltGlow = (half)(1 - (float)newDynamicState.fillAmount);
                            newDynamicState.meltFracture = (half)(1 - (float)newDynamicState.fillAmount);
                        }
                    }
                    //cause regrow glows if the sediment is unmeltable, to indicate where is the closest point to regrow
                    else
                    {
                        // Regrow glow rises by meltAmount * 50, clamped between regrowGlowMin and
                        // 1, so a meltAmount of 0.01 adds 0.5.
                        var mag = 50;
                        newDynamicState.regrowGlow = (half)math.clamp((float)newDynamicState.regrowGlow + meltAmount * mag, regrowGlowMin, 1);
                    }
                }

                //update refilling timer
                if (canRefill)
                {
                    if (melting || isFrozen)
                    {
                        newDynamicState.preventRefillTimer = 0;
                    }
                    else
                    {
                        // The clamp holds the timer just above preventRefillTime. It cannot grow
                        // without bound, yet it still passes the >= test, so refill repeats every
                        // update until light or freezing resets the timer.
                        newDynamicState.preventRefillTimer = math.clamp(newDynamicState.preventRefillTimer + deltaTime, 0, preventRefillTime + math.EPSILON);
                        if (newDynamicState.preventRefillTimer >= preventRefillTime)
                        {
                            var refillAmount = RefillAmount((float)newDynamicState.fillAmount, nodeStaticState, nodeSculptorState);
                            newDynamicState.fillAmount = (half)math.saturate((float)newDynamicState.fillAmount + refillAmount);

                            if (refillAmount > 0)
                            {
                                newDynamicState.regrowGlow = (half)1;
                            }
                        }
                    }
                }

                //update outputs
                var prevAbsoluteFill = nodeSculptorState.AbsoluteFill(prevDynamicState);
                var newAbsoluteFill = nodeSculptorState.AbsoluteFill(newDynamicState);
                // Changes are measured in masked fill, so nodes with a negative sculptor distance
                // produce no record. A fall from 1.0 to 0.85 records a fillChange of -0.15.
                var absoluteFillChange = newAbsoluteFill - prevAbsoluteFill;

                if (math.abs(absoluteFillChange) > 0)
                {
                    fillChanges.AddNoResize(new FillChangeInfo
                    {
                        nodeIndex = index,
                        fillChange = absoluteFillChange,
                        prevFill = prevAbsoluteFill,
                        newFill = newAbsoluteFill
                    });
                }

                // The result goes to nodeDynamicStates, and prevDynamicStates stays unchanged
                // during the job.
                nodeDynamicStates[index] = newDynamicState;
            }
        }

        /// <summary>
        /// Runs over the state-change list with a deferred length and emits particles only for
        /// nodes that just became frozen, at random points inside each node's cube.
        /// </summary>
        [BurstCompile]
        private struct UpdateFreezeParticlesEmissionJob : IJobParallelForDefer
        {
            private static readonly float PHI = 1.61803398875f; //golden ratio

            [ReadOnly] public NativeArray<StateChangeInfo> nodeStateChanges;
            [ReadOnly] public NativeArray<NodeStaticState> nodeStaticStates;

            [ReadOnly] public bool isWorldSpace;
            [ReadOnly] public float4x4 localToWorldMatrix;
            [ReadOnly] public float particlesPerNode;
            [ReadOnly] public float3 halfEdgeLength3;
            [ReadOnly] public int frameCount;
            [ReadOnly] public float seed;

            [WriteOnly] public NativeList<ParticleSystem.EmitParams>.ParallelWriter emitParamsWriter;

            public void Execute(int index)
            {
                var stateChangeInfo = nodeStateChanges[index];
                var nodeStaticState = nodeStaticStates[stateChangeInfo.nodeIndex];

                //only emit particles when getting frozen, not when unfrozen
                if (!stateChangeInfo.isFrozen) return;

                //use consistent golden ratio sequence to decide number of particles to emit, weighted by 'particlesPerNode' value
                var seedRandom = math.frac(seed + PHI * index);
                // floor(particlesPerNode + r), with r in [0, 1), gives the integer part plus one
                // more with probability equal to the fraction. A value of 0.3 emits one particle
                // when r >= 0.7, and 2.5 emits 2 or 3. r depends on the entry's position in the
                // list, not on the node.
                var particlesCount = (int)math.floor(particlesPerNode + seedRandom);
                if (particlesCount == 0) return;

                var localPosition = (float3)nodeStaticState.localPosition;
                // The seed changes with the frame and the list entry; math.max keeps it at least
                // 1, even when frameCount times the node count overflows to a negative int.
                var random = Unity.Mathematics.Random.CreateFromIndex((uint)math.max(index + frameCount * nodeStaticStates.Length + 1, 1));

                for (var i = 0; i < particlesCount; i++)
                {
                    // A uniform point inside the node's cube, converted to world space only for
                    // world-space particle systems.
                    var position = random.NextFloat3(localPosition - halfEdgeLength3, localPosition + halfEdgeLength3);

                    if (isWorldSpace)
                    {
                        position = math.transform(localToWorldMatrix, position);
                    }

                    var emitParams = new ParticleSystem.EmitParams
                    {
                        applyShapeToPosition = true,
                        position = position
                    };

                    // AddNoResize does not grow the list, so the writer's capacity must cover the
                    // largest possible total particle count.
                    emitParamsWriter.AddNoResize(emitParams);
                }
            }
        }

        /// <summary>
        /// Turns fill losses into melt-particle requests, keeping lost fill per node in
        /// meltParticleFillTrackers between updates so small losses add up. The tracker array is
        /// written by node index rather than job index, so each node may appear at most once in
        /// chunkFillChanges.
        /// </summary>
        [BurstCompile]
        private struct UpdateMeltParticleEmitCooldownsJob : IJobParallelForDefer
        {
            private static readonly float PHI = 1.61803398875f; //golden ratio

            [ReadOnly] public float meltParticlesPerNode;
            [ReadOnly] public NativeArray<FillChangeInfo> chunkFillChanges;
            [ReadOnly] public float seed;
            [ReadOnly] public float minFillForEmittingMeltParticles;
            [NativeDisableParallelForRestriction] public NativeArray<float> meltParticleFillTrackers;

            public NativeList<EmitParticleInstruction>.ParallelWriter emitParticleInstructionsWriter;

            public void Execute(int index)
            {
                var fillChangeInfo = chunkFillChanges[index];
                var nodeIndex = fillChangeInfo.nodeIndex;

                // A change that starts below the threshold clears the node's tracker and emits
                // nothing.
                if (fillChangeInfo.prevFill < minFillForEmittingMeltParticles)
                {
                    meltParticleFillTrackers[nodeIndex] = 0;
                    return;
                }

                var fillTracker = meltParticleFillTrackers[nodeIndex];
                // Only losses count: saturate(-fillChange) is 0 for refill and caps a single loss
                // at 1.
                fillTracker += math.saturate(-fillChangeInfo.fillChange);

                const float emitThreshold = 0.9f;
                // Progress is measured over the usable fill range. minFillForEmittingMeltParticles
                // 0.2 gives a range of 0.8, so a tracker of 0.4 is a proportion of 0.5; the 0.0001
                // floor avoids dividing by zero when the minimum is 1.
                var meltFillRange = 1 - minFillForEmittingMeltParticles;
                var meltedProportion = fillTracker / math.max(meltFillRange, 0.0001f);
                //keeping unexhausted fill in the tracker value

                if (meltParticlesPerNode <= 1)
                {
                    //floating point math may have left unexhausted fill in the tracker value
                    if (meltedProportion >= emitThreshold)
                    {
                        //use consistent golden ratio sequence to decide if a single particle should emit, weighted by 'meltParticlesPerNode' value
                        var seedRandom = math.frac(seed + PHI * index);
                        // At most one particle per threshold crossing: with meltParticlesPerNode
                        // 0.4, a particle is emitted when r < 0.4, and the tracker resets either
                        // way.
                        if (seedRandom < meltParticlesPerNode)
                        {
                            emitParticleInstructionsWriter.AddNoResize(new EmitParticleInstruction
                            {
                                currentFill = fillChangeInfo.prevFill,
                                nodeIndex = nodeIndex
                            });
                        }
                        fillTracker = 0;
                    }
                }
                else
                {
                    // Emits whole particles for the proportion melted, capped at
                    // round(meltParticlesPerNode). With 4 per node, a range of 0.8 and a tracker
                    // of 0.5, the proportion is 0.625, giving 2 particles, and the tracker then
                    // drops by 2/4 to 0.
                    var numberOfParticles = (int)(meltedProportion * meltParticlesPerNode);
                    numberOfParticles = math.min(numberOfParticles, (int)math.round(meltParticlesPerNode));
                    for (var i = 0; i < numberOfParticles; i++)
                    {
                        emitParticleInstructionsWriter.AddNoResize(new EmitParticleInstruction
                        {
                            currentFill = fillChangeInfo.prevFill,
                            nodeIndex = nodeIndex
                        });
                    }

                    fillTracker -= numberOfParticles / meltParticlesPerNode;
                }

                meltParticleFillTrackers[nodeIndex] = fillTracker;
            }
        }
        #endregion

    }
}

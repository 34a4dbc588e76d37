/*
 * Holds a sediment chunk's tuning fields, shader property IDs and profiler markers, plus its
 * teardown on disable and the native containers its update uses: change lists, double-buffered
 * spotlight queues and raycast buffers. Melt and freeze spotlight casts are turned into
 * chunk-local info and queued into separate double buffers. A query job counts nodes with capacity
 * and with fill inside a grid box, which an oriented box can narrow further. Octree jobs run
 * bottom-up: leaf nodes summarise their grid cells, then each parent depth averages its eight
 * children in place. A collider job turns the resulting nodes into box instructions, which a sort
 * job orders enabled-first by id. Two debug jobs build one matrix per node from its fill and its
 * neighbours' fill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brivatia.Fast;
using BrivatiaSandbox.Sediment;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Brivatia
{
    public partial class SedimentChunk : MonoBehaviour, ITransformChangeListener
    {
        /// <summary>
        /// Raised at the end of TransformChanged, after the bounds refresh, in both play mode and
        /// edit mode.
        /// </summary>
        public event Action transformChanged;

        /// <summary>
        /// Static, so every chunk reads and writes the same value.
        /// </summary>
        public static int SedimentLayer = 0;
        // Suffixes for dynamically generated assets
        private static string s_SourceFillDataTextureSuffix = ".sourceFillDataTexture";
        private static string s_FillDataProcessXYTextureSuffix = ".fillDataProcessXYTexture";
        private static string s_FillDataProcessZWTextureSuffix = ".fillDataProcessZWTexture";
        private static string s_FillDataTextureSuffix = ".fillDataTexture";
        private static string s_StyleDataTextureSuffix = ".styleDataTexture";
        private static string s_processFillDataTextureComputeSuffix = ".processFillDataTextureCompute";

        #region Setup methods

        /// <summary>
        /// Static markers shared by all chunks; each one profiles the span of the using scope that
        /// calls Auto(), as in SetupUpdateNativeContainers.
        /// </summary>
        private static readonly ProfilerMarker s_SetupVisualsDataTexturesPerfMarker = new ProfilerMarker("SedimentChunk.SetupVisualsDataTextures");
        private static readonly ProfilerMarker s_SetupRenderBuffersPerfMarker = new ProfilerMarker("SedimentChunk.SetupRendererBuffers");
        private static readonly ProfilerMarker s_SetupInstanceDataPerfMarker = new ProfilerMarker("SedimentChunk.SetupInstanceData");

        /// <summary>
        /// Sets the starting capacity of each spotlight list and the multiplier in maxRaycastCount.
        /// For example, a chunk of 100 nodes gets 400 raycast slots. The lists themselves still
        /// grow on Add.
        /// </summary>
        private static readonly int MaxPendingSpotlightsPerFrame = 4;

        public float staticMeshDistance = 50;
        public int maxColliderCount = 16;
        [Tooltip("If a node is filled above this amount, collision will be generated around it. Values closer to 0 will generate more invisible collision, values closer to 1 will result in more visuals overshooting collision and therefore clipping. Can't get perfect, sorry! :)")]
        [Range(0, 1)]
        public float nodeFillThresholdForCollision = .5f;

        // Color (tint)
        public Color color = new Color(0.214f, 0.214f, 0.214f);

        [Range(0, 4)]
        public int octreeDepth = 1;
        [Tooltip("Use this to expand the size of generated colliders by a factor of the edgeLength property. Shrinking is not allowed")]
        public float3 colliderExtraSize = new float3(1);
        [Tooltip("When instance transforms are generated, their scale can be stretched per-axis by up to this amount")]
        [HideInInspector]
        public float3 scaleRandomisation = new float3(1.5f, 1.5f, 1.5f);
        public float meltGlowDistanceOverride = .4f;
        public float meltGlowBrightness = 1;
        public float uniformMeshScale = 1;
        public float wobbleAmplitude = 1;
        public float meltSinkAmount = 1;
        public float meltDistortAmount = 1;
        public float depthIntersectionGlowSize = .5f;
        public float depthIntersectionGlowPower = 1;
        public float overrideRealityMeltScale = 1;
        [Tooltip("How should this chunk cast shadows?")]
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        [Tooltip("Should this chunk receive shadows that are cast by other things?")]
        public bool receiveShadows = true;
        // Non-inspector fields used to minimise allocations from passing these parameters to the DrawMeshInstanced calls
        private uint[] args = new uint[5] { 0, 0, 0, 0, 0 };
        private Plane[] frustumPlanes = new Plane[6];

        /// <summary>
        /// Property IDs for shader properties we use
        /// </summary>
        private int prop_LocalToWorld = Shader.PropertyToID("_LocalToWorld");
        private int prop_GlowCooldownElapsed = Shader.PropertyToID("_GlowCooldownElapsed");
        private int prop_FractureCooldownElapsed = Shader.PropertyToID("_FractureCooldownElapsed");
        private int prop_RegrowGlowCooldownElapsed = Shader.PropertyToID("_RegrowGlowCooldownElapsed");
        private int prop_InstanceDataIndexBuffer = Shader.PropertyToID("_InstanceDataIndexBuffer");

        private int prop_LocalViewProjection = Shader.PropertyToID("_LocalViewProjection");

        private int prop_AdjustSource = Shader.PropertyToID("_AdjustSource");
        private int prop_AdjustLastResult = Shader.PropertyToID("_AdjustLastResult");
        private int prop_Regrow = Shader.PropertyToID("_Regrow");
        private int prop_ForceRevealRealityMelting = Shader.PropertyToID("_ForceRevealRealityMelting");

        private int prop_WorldToSedimentChunkData = Shader.PropertyToID("_WorldToSedimentChunkData");
        private int prop_SedimentChunkRegrowGlowCooldownElapsed = Shader.PropertyToID("_SedimentChunkRegrowGlowCooldownElapsed");
        #endregion

        #region Setup 

        private static readonly ProfilerMarker s_SetupNativeContainersPerfMarker = new ProfilerMarker("SedimentChunk.SetupNativeContainers");

        #endregion

        #region Fields

        [Tooltip("Use this to make the chunk melt faster (values greater than 1) or slower (values less than one) than the global value. Values of 0 disable melting")]
        [Min(0)]
        public float meltRateMultiplier = 1;

        [Tooltip("Use this to make the chunk regrow faster (values greater than 1) or slower (values less than one) than the global value")]
        [Min(0)]
        public float regrowRateMultiplier = 1;

        [Tooltip("How long should each voxel wait before starting to regrow?")]
        [Min(0)]
        public float preventRegrowTime = 1;

        [Tooltip("An override for the light obstruction layers set in Sediment Settings. This field applies if it reads anything other than 'Nothing'.")]
        public LayerMask overrideLightObstructionLayers = 0;

        /// <summary>
        /// Two spotlight lists; pendingSpotlightsListIndex selects the one that receives new casts,
        /// and the other holds the casts being processed.
        /// </summary>
        private NativeList<SedimentCastSpotlightInfo>[] pendingSpotlightsListDoubleBuffer = new NativeList<SedimentCastSpotlightInfo>[2];

        #endregion

        private static readonly ProfilerMarker s_SetupSnapshotsPerfMarker = new ProfilerMarker("SedimentChunk.SetupSnapshot");
        private static readonly ProfilerMarker s_SetupUpdateNativeContainersPerfMarker = new ProfilerMarker("SedimentChunk.SetupUpdateNativeContainers");

        #region Constraints

        [Tooltip("The number of particles to emit on any frame where melting took place, located at the position of the sediment voxel that was melted. This number is per-voxel, so if multiple voxels get melted, it will multiply this value by the number of voxels being melted")]
        [Min(0)]
        public int meltParticlesToEmit = 1;
        [Range(0,1)]
        [Tooltip("The minimum amount of fill that needs to be left in the voxel for melt particles to be emitted. This should be used to stop particles spawning when there isn't enough sediment left visually that could be spawning particles, which doesn't always match the visuals perfectly")]
        public float minFillForEmittingMeltParticles = .1f;
        [Tooltip("How much randomisation of position is wanted on each axis when emitting particles. 0 = no randomisation, 1 = full randomisation")]
        public float3 emitPositionRandomisationAmount = new float3(1);

        [Tooltip("Specifies how many freeze particles to play per unit-cube of sediment (1x1x1)")]
        [Min(.00001f)]
        public float freezeParticleDensity = 1;

        [Tooltip("How many nodes will there be on each axis of the grid?")]
        public int3 gridExtents = new int3(6, 6, 6);
        [Min(.01f)]
        [Tooltip("This is the distance between the centre of each node on the grid. Decrease this for higher resolution")]
        public float edgeLength = .5f;
        [Tooltip("Should the chunk start with every voxel filled? Untick this if you want to use additive sculptors")]
        public bool startFilled = true;

        #endregion

        #region Event Constraints

        public float overrideGlowCooldownTime = 1.0f;
        public float overrideFractureCooldownTime = 9.0f;
        public float overrideRegrowGlowCooldownTime = 1.0f;

        /// <summary>
        /// Starts at the all -1 sentinel, so isValid reads false until a real result is stored.
        /// </summary>
        private QueryResult _selfQueryResult = QueryResult.invalid;

        #endregion

        public float cullDistance = 100.0f;

        [Tooltip("Skip drawing completely when whole chunk is outside the main camera frustum, this breaks shadows coming from off-screen chunks")]
        public bool earlyFrustumCulling = true;

        /// <summary>
        /// Two arrays of per-node dynamic state, used as a double buffer.
        /// </summary>
        private NativeArray<NodeDynamicState>[] nodeDynamicStatesDoubleBuffer = new NativeArray<NodeDynamicState>[2];

        #region Unity Lifecycle

        private static readonly ProfilerMarker s_SetupSculptorContainersPerfMarker = new ProfilerMarker("SedimentChunk.SetupSculptorContainers");
        private static readonly ProfilerMarker s_SetupDebugRenderPerfMarker = new ProfilerMarker("SedimentChunk.SetupDebugRender");
        private static readonly ProfilerMarker s_SetupVisualsPerfMarker = new ProfilerMarker("SedimentChunk.SetupVisuals");
        private static readonly ProfilerMarker s_SetupCollisionPerfMarker = new ProfilerMarker("SedimentChunk.SetupCollision");
        private static readonly ProfilerMarker s_SetupSelfQueryPerfMarker = new ProfilerMarker("SedimentChunk.SetupSelfQuery");
        private static readonly ProfilerMarker s_SetupVisualEffectsPerfMarker = new ProfilerMarker("SedimentChunk.SetupVisualEffects");
        private static readonly ProfilerMarker s_RefreshBoundsPerfMarker = new ProfilerMarker("SedimentChunk.RefreshBounds");
        private static readonly ProfilerMarker s_RefreshStaticStatesPerfMarker = new ProfilerMarker("SedimentChunk.RefreshStaticStates");
        private static readonly ProfilerMarker s_RefreshSnapshotPerfMarker = new ProfilerMarker("SedimentChunk.RefreshSnapshot");
        private static readonly ProfilerMarker s_RefreshDynamicStatesPerfMarker = new ProfilerMarker("SedimentChunk.RefreshDynamicStates");
        private static readonly ProfilerMarker s_RefreshDebugRenderPerfMarker = new ProfilerMarker("SedimentChunk.RefreshDebugRender");
        private static readonly ProfilerMarker s_RefreshVisualsPerfMarker = new ProfilerMarker("SedimentChunk.RefreshVisuals");
        private static readonly ProfilerMarker s_RefreshCollisionPerfMarker = new ProfilerMarker("SedimentChunk.RefreshCollision");

        /// <summary>
        /// Coroutines are stopped first so none keeps running against the containers released
        /// below.
        /// </summary>
        private void OnDisable()
        {
            StopAllCoroutines();

            // Teardown happens only for an initialized chunk, and the flag is cleared afterwards
            // either way, so a second OnDisable does nothing.
            if (initialized)
            {
                // Listeners are told before any part of the chunk is torn down.
                chunkRemoved?.Invoke();

                // Remove the chunk from the simulation when disabled at runtime
                if (Application.IsPlaying(gameObject))
                {
                    // At runtime the simulation system removes the chunk. In edit mode, debug
                    // rendering and visuals are switched off directly instead.
                    EnvironmentalSedimentSystem.RemoveChunk(this);
                }
                else
                {
                    DisableDebugRender();
                    DisableVisuals();
                }

                // Parts are released in the exact reverse of the order in which their setup
                // profiler markers are declared, which leaves the base native containers for last.
                TearDownVisualEffects();
                TearDownSelfQuery();
                TearDownCollision(false);
                TearDownVisuals();
                TearDownDebugRender();
                TearDownSculptorContainers();
                TearDownUpdateNativeContainers();
                TearDownSnapshot();
                TearDownNativeContainers();
            }

            initialized = false;
        }

        private void OnDestroy()
        {
            // Also runs after OnDisable has already torn down the self query, so TearDownSelfQuery
            // can be called twice in a row.
            TearDownSelfQuery();
        }
        #endregion

        #region Update state

        public event Action<SedimentChunk> fillChanged;

        public bool hasChanged { get; private set; }
        public bool hasSomeMelting { get; private set; }
        /// <summary>
        /// updateRequired and resetRequested are only ever set to true in this file, by
        /// RuntimeRefreshDynamicStates.
        /// </summary>
        bool updateRequired;
        bool resetRequested;

        /// <summary>
        /// Regrowth applies only when canRegrow is set and the chunk is not unmeltable.
        /// </summary>
        bool evalCanRegrow => canRegrow && !unmeltable;

        public NativeList<FillChangeInfo> fillChangesList => fillChanges;
        public NativeList<StateChangeInfo> stateChangesList => stateChanges;

        /// <summary>
        /// Four raycast slots per node, matching MaxPendingSpotlightsPerFrame.
        /// </summary>
        int maxRaycastCount => nodeCount * MaxPendingSpotlightsPerFrame;

        // Spotlights cast now are used by the next update; the other list holds the ones being used
        NativeList<SedimentCastSpotlightInfo> currentPendingSpotlightList => pendingSpotlightsListDoubleBuffer[pendingSpotlightsListIndex];

        /// <summary>
        /// Allocates with the Persistent allocator, so every container lives until
        /// TearDownUpdateNativeContainers disposes it. The change lists start empty with room for
        /// one entry per node. The raycast arrays are sized to maxRaycastCount at allocation time
        /// and do not follow later changes in nodeCount.
        /// </summary>
        void SetupUpdateNativeContainers()
        {
            using var _ = s_SetupUpdateNativeContainersPerfMarker.Auto();

            fillChanges = new NativeList<FillChangeInfo>(nodeCount, Allocator.Persistent);
            stateChanges = new NativeList<StateChangeInfo>(nodeCount, Allocator.Persistent);

            for (int i = 0; i < pendingSpotlightsListDoubleBuffer.Length; i++)
            {
                pendingSpotlightsListDoubleBuffer[i] = new NativeList<SedimentCastSpotlightInfo>(MaxPendingSpotlightsPerFrame, Allocator.Persistent);
            }
            freezeSpotlightsDoubleBuffer = new NativeListDoubleBuffer<SedimentCastSpotlightInfo>(MaxPendingSpotlightsPerFrame, Allocator.Persistent);

            raycastCommands = new NativeArray<RaycastCommand>(maxRaycastCount, Allocator.Persistent);
            raycastResults = new NativeArray<RaycastHit>(maxRaycastCount, Allocator.Persistent);
        }

        /// <summary>
        /// Each dispose is guarded by IsCreated, so this can run on containers that were never
        /// created. The spotlight lists are disposed through the array element itself, so the
        /// stored struct is the one that changes state.
        /// </summary>
        void TearDownUpdateNativeContainers()
        {
            if (fillChanges.IsCreated)
            {
                fillChanges.Dispose();
            }
            if (stateChanges.IsCreated)
            {
                stateChanges.Dispose();
            }
            for (int i = 0; i < pendingSpotlightsListDoubleBuffer.Length; i++)
            {
                if (pendingSpotlightsListDoubleBuffer[i].IsCreated)
                {
                    pendingSpotlightsListDoubleBuffer[i].Dispose();
                }
            }
            // The reference is nulled so that the null-conditional call skips it on the next
            // teardown.
            freezeSpotlightsDoubleBuffer?.Dispose();
            freezeSpotlightsDoubleBuffer = null;
            if (raycastCommands.IsCreated)
            {
                raycastCommands.Dispose();
            }
            if (raycastResults.IsCreated)
            {
                raycastResults.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds only when the containers exist and the raycast array no longer matches
        /// nodeCount × 4. For example, if nodeCount goes from 100 to 200, the length 400 no longer
        /// equals 800, so everything is recreated. Any queued spotlights and recorded changes are
        /// lost in the rebuild.
        /// </summary>
        void ResizeUpdateNativeContainers()
        {
            if (raycastCommands.IsCreated && raycastCommands.Length != maxRaycastCount)
            {
                TearDownUpdateNativeContainers();
                SetupUpdateNativeContainers();
            }
        }

        /// <summary>
        /// The world-space light is converted against this chunk's transform before it is queued.
        /// Casts made now land in the current pending list.
        /// </summary>
        public void CastMeltSpotlight(float3 lightOrigin, float3 lightDirection, float maxDistance, float spotAngle, bool disableGlow = false)
        {
            currentPendingSpotlightList.Add(SedimentCastSpotlightUtil.LocalSpaceSpotlightInfo(transform, lightOrigin, lightDirection, maxDistance, spotAngle, disableGlow));
        }

        /// <summary>
        /// Freeze casts go into the back buffer of their own double buffer, separate from the melt
        /// spotlight lists.
        /// </summary>
        public void CastFreezeSpotlight(float3 lightOrigin, float3 lightDirection, float maxDistance, float spotAngle)
        {
            freezeSpotlightsDoubleBuffer.backBuffer.Add(SedimentCastSpotlightUtil.LocalSpaceSpotlightInfo(transform, lightOrigin, lightDirection, maxDistance, spotAngle));
        }

        #endregion

        #region Melting and regrowth

        /// <summary>
        /// In play mode the reset is deferred to the next update through flags. In edit mode
        /// dynamic state and visuals are updated synchronously right away.
        /// </summary>
        public void UndoMelting()
        {
            if (Application.IsPlaying(gameObject))
            {
                RuntimeRefreshDynamicStates();
            }
            else
            {
                UpdateDynamicStateAndVisualsSync();
            }
        }

        /// <summary>
        /// Nothing is reset here; the two flags only mark that the next update must reset dynamic
        /// state and run.
        /// </summary>
        public void RuntimeRefreshDynamicStates()
        {
            resetRequested = true;
            updateRequired = true;
        }

        #endregion

        #region Transform change listener

        /// <summary>
        /// Bounds are recomputed on every transform change. Only outside play mode are static
        /// states, dynamic states, debug render and visuals also rebuilt here, in that order.
        /// </summary>
        void ITransformChangeListener.TransformChanged()
        {
            // Refresh bounds calcs
            RefreshBounds();
            if (!Application.IsPlaying(gameObject))
            {
                RefreshStaticStates();
                RefreshDynamicStates();
                RefreshDebugRender();
                RefreshVisuals();
            }
            transformChanged?.Invoke();
        }

        #endregion

        #region Query

        /// <summary>
        /// Origin and size are in grid cells. nodeCount is the box volume; for example, a size of
        /// (2,3,4) gives 24.
        /// </summary>
        public struct QueryGridVolume
        {
            public int3 origin;
            public int3 size;
            public int nodeCount => size.x * size.y * size.z;
        }

        /// <summary>
        /// Counts of nodes with capacity and nodes with fill, plus a proportion. The invalid
        /// sentinel sets all three fields to -1.
        /// </summary>
        public struct QueryResult
        {
            public int nodesWithCapacityCount;
            public int nodesWithFillCount;
            public float nodesWithAnyFillProportion;

            public static QueryResult invalid => new QueryResult()
            {
                nodesWithCapacityCount = -1,
                nodesWithFillCount = -1,
                nodesWithAnyFillProportion = -1
            };
            /// <summary>
            /// Compares field by field against the sentinel, so a result is invalid only when all
            /// three fields equal -1.
            /// </summary>
            public bool isValid => !Equals(invalid);
        }

        /// <summary>
        /// Holds the two counters that QueryRegionFillJob adds into. Allocate must run before the
        /// job is scheduled, and isCreated is true only when both counters exist.
        /// </summary>
        public struct QueryJobResultContainers : IDisposable
        {
            public NativeAccumulatorInt nodesWithCapacityAccumulator;
            public NativeAccumulatorInt nodesWithFillAccumulator;
            public void Allocate(Allocator allocatorLabel)
            {
                nodesWithCapacityAccumulator = new NativeAccumulatorInt(allocatorLabel);
                nodesWithFillAccumulator = new NativeAccumulatorInt(allocatorLabel);
            }

            public bool isCreated => nodesWithCapacityAccumulator.isCreated && nodesWithFillAccumulator.isCreated;

            public void Dispose()
            {
                if (nodesWithCapacityAccumulator.isCreated)
                {
                    nodesWithCapacityAccumulator.Dispose();
                }
                if (nodesWithFillAccumulator.isCreated)
                {
                    nodesWithFillAccumulator.Dispose();
                }
            }

            /// <summary>
            /// Clears both counts so the same containers can be reused for another query.
            /// </summary>
            public void Reset()
            {
                nodesWithCapacityAccumulator.Reset();
                nodesWithFillAccumulator.Reset();
            }
        }

        /// <summary>
        /// Runs one iteration per cell of the query box. Each index becomes a box-local position,
        /// which is offset by the box origin and mapped into the chunk grid. Cells that fall
        /// outside the grid map to a negative index and are skipped, so a box overhanging the grid
        /// edge counts only its cells inside the grid.
        /// </summary>
        [BurstCompile]
        internal struct QueryRegionFillJob : IJobParallelFor
        {
            [ReadOnly] public QueryGridVolume queryVolume;
            [ReadOnly] public int3 gridExtents;

            [ReadOnly] public bool useQueryObb;
            [ReadOnly] public QueryObb queryObb;
            [ReadOnly] public NativeArray<NodeStaticState> nodeStaticStates;
            [ReadOnly] public NativeArray<NodeSculptorState> nodeSculptorStates;
            [ReadOnly] public NativeArray<NodeDynamicState> nodeDynamicStates;

            [WriteOnly] public NativeAccumulatorInt nodesWithCapacityAccumulator;
            [WriteOnly] public NativeAccumulatorInt nodesWithFillAccumulator;

            /// <summary>
            /// The node's offset from the box centre is rotated by the inverse box rotation into
            /// the box's own axes, then compared per axis against extents as half-sizes. With
            /// extents (1,1,1), an offset of 0.5 along the box's x axis is inside and 1.2 is
            /// outside. Points exactly on a face count as inside.
            /// </summary>
            private bool IsNodeInsideQueryOBB(NodeStaticState nodeStaticState)
            {
                float3 direction = (float3)nodeStaticState.localPosition - queryObb.center;
                float3 rotatedExtents = math.abs(math.rotate(math.inverse(queryObb.rotation), direction));
                return math.all(rotatedExtents <= queryObb.extents);
            }

            public void Execute(int index)
            {
                int gridPosIndex = Grid.GridPositionToIndex(Grid.IndexToGridPosition(index, queryVolume.size) + queryVolume.origin, gridExtents);
                if (gridPosIndex > -1)
                {
                    // Test if source grid position is inside query OBB
                    NodeStaticState nodeStaticState = nodeStaticStates[gridPosIndex];
                    // With useQueryObb off, every in-grid cell of the query box is counted.
                    if (!useQueryObb || IsNodeInsideQueryOBB(nodeStaticState))
                    {
                        NodeSculptorState nodeSculptorState = nodeSculptorStates[gridPosIndex];
                        NodeDynamicState nodeDynamicState = nodeDynamicStates[gridPosIndex];

                        // The two tests are independent, so one node can add to both counters, to
                        // only one, or to neither.
                        if (nodeSculptorState.maxFill > 0)
                        {
                            nodesWithCapacityAccumulator.Add(1);
                        }
                        if (nodeSculptorState.AbsoluteFill(nodeDynamicState) > 0)
                        {
                            nodesWithFillAccumulator.Add(1);
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs one iteration per texel. TextureIndexToNearestValidNodeCoord maps each texel to the
        /// index of the nearest real node and reports whether the texel is a border texel.
        /// </summary>
        [BurstCompile]
        private struct ResetDataTexturesJob : IJobParallelFor
        {
            [ReadOnly] public int3 gridExtents;

            [ReadOnly] public NativeArray<NodeSculptorState> nodeSculptorStates;

            [WriteOnly] public NativeArray<v64> sourceFillDataTexture;
            [WriteOnly] public NativeArray<Color32> styleDataTexture;

            public void Execute(int index)
            {
                // Every texel gets the packed sculptor style of its nearest node, border texels
                // included.
                int validNodeCoordIndex = TextureIndexToNearestValidNodeCoord(index, gridExtents, out var isBorder);

                NodeSculptorState nodeSculptorState = nodeSculptorStates[validNodeCoordIndex];
                styleDataTexture[index] = PackSculptorStyle(nodeSculptorState);
                // Border texels get a fixed first component and the nearest node's packed sculptor
                // distance in the last component; the two middle components are zero.
                if (isBorder)
                {
                    // The fill data texture only needs to be written on non-valid positions. On valid positions, the source fill is 
                    // calculated dynamically on the gpu
                    sourceFillDataTexture[index] = new v64((ushort)0xffff, 0, 0, PackFillDistance(nodeSculptorState.sculptorDistance));
                }
            }
        }

        /// <summary>
        /// Grid cell p spans p × edgeLength to p × edgeLength + edgeLength, so the box runs from
        /// the low corner of minGridPos to the high corner of maxGridPos. It is then grown on every
        /// side by half the extra size. For example, min (0,0,0), max (1,0,0), edge 0.5 and
        /// multiplier 1 give centre (0.5,0.25,0.25) and size (1,0.5,0.5). A multiplier of 2 adds
        /// 0.25 per side, giving size (1.5,1,1).
        /// </summary>
        internal static class CollisionJobUtils
        {
            /// <summary>
            /// Builds a bounding ColliderInstruction for _min and _max inclusive grid positions and an _edgeLength scalar
            /// </summary>
            [BurstCompile]
            public static ColliderInstruction CreateColliderInstruction(int3 minGridPos, int3 maxGridPos, float edgeLength, float3 nodeSizeMultiplier)
            {
                float3 edgeLength3 = new float3(edgeLength);
                float3 offset = edgeLength3 * (nodeSizeMultiplier - new float3(1)) * 0.5f;

                float3 minPoint = (float3)minGridPos * edgeLength3 - offset;
                float3 maxPoint = (float3)maxGridPos * edgeLength3 + edgeLength3 + offset;

                var center = math.lerp(minPoint, maxPoint, .5f);
                // abs keeps the size non-negative even if the corners arrive reversed.
                var size = math.abs(maxPoint - minPoint);
                return new ColliderInstruction()
                {
                    center = center,
                    size = size,
                    enabled = true
                };
            }
        }

        #region Job definitions

        /// <summary>
        /// Runs one iteration per leaf; index is offset by the first node index at the octree's
        /// deepest level. Each leaf walks every cell of its box and reads fill for the cells inside
        /// the grid. Cells outside the grid add no fill but still count in the divisor.
        /// </summary>
        [BurstCompile]
        private struct EvaluateOctreeLeafNodesJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<NodeStaticState> nodeStaticStates;
            [ReadOnly] public NativeArray<NodeSculptorState> nodeSculptorStates;
            [ReadOnly] public NativeArray<NodeDynamicState> nodeDynamicStates;
            [ReadOnly] public NativeOctree<OctreeNode> octree;
            [ReadOnly] public int3 gridExtents;
            [WriteOnly] public NativeSlice<OctreeNodeDynamicState> octreeLeafNodeDynamicStates;

            public void Execute(int index)
            {
                int leafNodeIndex = NativeOctree<OctreeNode>.StartingNodeIndexAtDepth(octree.depth) + index;
                OctreeNode leafNode = octree.octreeNodes[leafNodeIndex];

                float fillSum = 0;
                // The minimum starts at the leaf's max corner and the maximum at its min corner,
                // so the first filled cell sets both. If no cell has fill, a leaf larger than one
                // cell keeps the pair reversed, and the collider job's max − min ≥ 0 test then
                // rejects the leaf.
                int3 minNode = leafNode.maxNodePos;
                int3 maxNode = leafNode.minNodePos;
                int volume = leafNode.size.x * leafNode.size.y * leafNode.size.z;
                for (int linIndex = 0; linIndex < volume; linIndex++)
                {
                    int3 gridPos = Grid.IndexToGridPosition(linIndex, leafNode.size);
                    int nodeIndex = Grid.GridPositionToIndex(leafNode.origin + gridPos, gridExtents);

                    if (nodeIndex >= 0)
                    {
                        NodeStaticState nodeStaticState = nodeStaticStates[nodeIndex];
                        NodeSculptorState nodeSculptorState = nodeSculptorStates[nodeIndex];
                        NodeDynamicState nodeDynamicState = nodeDynamicStates[nodeIndex];

                        float fill = nodeSculptorState.AbsoluteFill(nodeDynamicState);
                        if (fill > 0)
                        {
                            minNode = math.min(nodeStaticState.gridPosition, minNode);
                            maxNode = math.max(nodeStaticState.gridPosition, maxNode);
                        }

                        fillSum += fill;
                    }
                }

                // Average fill over the leaf volume, clamped to 0–1. For example, 4 full cells in
                // a 2×2×2 leaf give 0.5. max(volume, 1) stops a zero-sized leaf from dividing by
                // zero.
                octreeLeafNodeDynamicStates[index] = new OctreeNodeDynamicState()
                {
                    fillAmount = math.saturate(fillSum / math.max(volume, 1)),
                    minNodeWithFill = minNode,
                    maxNodeWithFill = maxNode
                };
            }
        }

        /// <summary>
        /// Writes parent results into the same array it reads children from, so it must be
        /// scheduled once per depth. Scheduling runs from just above the leaves up to the root,
        /// each pass finishing before the next. The leaf results must already be in the array.
        /// NativeDisableParallelForRestriction is needed because each iteration reads indices other
        /// than its own.
        /// </summary>
        [BurstCompile]
        private struct EvaluateOctreeChildNodesJob : IJobParallelFor
        {
            [ReadOnly] public NativeOctree<OctreeNode> octree;
            [NativeDisableParallelForRestriction] public NativeArray<OctreeNodeDynamicState> dynamicStateResults;
            public int depth;

            public void Execute(int index)
            {
                int nodeIndex = NativeOctree<OctreeNode>.StartingNodeIndexAtDepth(depth) + index;
                int firstChildIndex = NativeOctree<OctreeNode>.FirstChildIndex(nodeIndex);
                OctreeNode node = octree.octreeNodes[nodeIndex];
                float fillSum = 0;
                // Both ends start at the node's centre cell, so a parent's range always contains
                // that centre and is never reversed, even when no child has fill.
                int3 minNode = node.origin + (node.size / new int3(2));
                int3 maxNode = minNode;
                for (int childIndex = firstChildIndex; childIndex < firstChildIndex + 8; childIndex++)
                {
                    OctreeNodeDynamicState childState = dynamicStateResults[childIndex];

                    // If a node has no positions containing fill, it also has no fill amount
                    fillSum += childState.fillAmount;

                    minNode = math.min(childState.minNodeWithFill, minNode);
                    maxNode = math.max(childState.maxNodeWithFill, maxNode);
                }

                // The parent fill is the mean of its eight children. For example, four full
                // children and four empty ones give 0.5.
                dynamicStateResults[NativeOctree<OctreeNode>.StartingNodeIndexAtDepth(depth) + index] = new OctreeNodeDynamicState()
                {
                    fillAmount = math.saturate(fillSum / 8.0f),
                    minNodeWithFill = minNode,
                    maxNodeWithFill = maxNode
                };
            }
        }

        [BurstCompile]
        private struct CreateOctreeColliderInstructionsJob : IJobParallelFor
        {
            [ReadOnly] public NativeOctree<OctreeNodeDynamicState> octreeDynamicStates;
            [ReadOnly] public NativeOctree<OctreeNode> octreeStaticStates;
            [ReadOnly] public int3 gridExtents;
            [ReadOnly] public float edgeLength;
            [ReadOnly] public float3 nodeSizeMultplier;
            [ReadOnly] public float nodeFillThresholdForCollision;

            [WriteOnly] public NativeList<ColliderInstruction>.ParallelWriter colliderInstructions;

            public void Execute(int index)
            {
                // Iterates over every octree node at all depths. The root has no parent (negative
                // index) and is never skipped by the parent test.
                int parentIndex = octreeDynamicStates.GetNodeParentIndex(index);
                if (parentIndex >= 0)
                {
                    // If the parent is complete, don't generate collision for the child, because we're only interested partial fills here
                    if (octreeDynamicStates.octreeNodes[parentIndex].fillAmount >= 1f)
                    {
                        return;
                    }
                }

                // A non-leaf node emits a box only when it is completely full and its filled range
                // is not reversed. Its children are then skipped by the parent test above, so a
                // full subtree becomes a single box.
                OctreeNodeDynamicState dynState = octreeDynamicStates.octreeNodes[index];
                bool isSimpleNodeCompletelyFilled =
                    dynState.fillAmount >= 1f &&
                    math.all(dynState.maxNodeWithFill - dynState.minNodeWithFill >= int3.zero);

               // Leaves use the threshold instead, with a strict greater-than test. With the
               // default 0.5, a leaf at 0.5 fill emits nothing and one at 0.6 does.
               if (octreeDynamicStates.IsLeafNode(index))
                {
                    // Partially filled leaf nodes get more precise colliders
                    isSimpleNodeCompletelyFilled = dynState.fillAmount > nodeFillThresholdForCollision;
                }

                if (isSimpleNodeCompletelyFilled)
                {
                    ColliderInstruction colliderInstruction = CollisionJobUtils.CreateColliderInstruction(dynState.minNodeWithFill, dynState.maxNodeWithFill, edgeLength, nodeSizeMultplier);
                    // The octree node index becomes the instruction id, which the sort job uses as
                    // the tiebreak.
                    colliderInstruction.id = index;
                    // AddNoResize never grows the list, so the list's capacity must already cover
                    // every instruction this job can emit.
                    colliderInstructions.AddNoResize(colliderInstruction);
                }
            }
        }

        [BurstCompile]
        private struct SortColliderInstructionsJob : IJob, IComparer<ColliderInstruction>
        {
            public NativeArray<ColliderInstruction> colliderInstructions;

            /// <summary>
            /// Enabled instructions sort before disabled ones; within each group, order is
            /// ascending by id. The ids come from octree indices, so the subtraction stays far from
            /// integer overflow.
            /// </summary>
            public int Compare(ColliderInstruction x, ColliderInstruction y)
            {
                if (x.enabled && !y.enabled)
                {
                    return -1;
                }
                if (!x.enabled && y.enabled)
                {
                    return 1;
                }
                return x.id - y.id;
            }

            public void Execute()
            {
                colliderInstructions.Sort(this);
            }
        }

        /// <summary>
        /// Places one box per node at its local position, scaled by edge length, the node's initial
        /// scale and its maximum fill. A node with maxFill 0 gets a zero scale and draws nothing
        /// visible.
        /// </summary>
        [BurstCompile]
        private struct RefreshDebugInstanceTransformsJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<NodeStaticState> nodeStaticStates;
            [ReadOnly] public NativeArray<NodeSculptorState> nodeSculptorStates;
            [ReadOnly] public float3 edgeLength;
            [WriteOnly] public NativeArray<float4x4> instanceTransforms;

            public void Execute(int index)
            {
                NodeStaticState nodeStaticState = nodeStaticStates[index];
                NodeSculptorState nodeSculptorState = nodeSculptorStates[index];
                instanceTransforms[index] = float4x4.TRS(
                    (float3)nodeStaticState.localPosition,
                    quaternion.identity,
                    edgeLength * (float3)nodeStaticState.initialScale * nodeSculptorState.maxFill);
            }
        }

        /// <summary>
        /// Builds one matrix per node that shrinks a box toward the fuller side of its
        /// neighbourhood, using only the six axis neighbours. Neighbours outside the grid count as
        /// zero fill.
        /// </summary>
        [BurstCompile]
        private struct BuildDebugTransformsJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<NodeStaticState> nodeStaticStates;
            [ReadOnly] public NativeArray<NodeSculptorState> nodeSculptorStates;
            [ReadOnly] public NativeArray<NodeDynamicState> nodeDynamicStates;
            [ReadOnly] public int3 gridExtent;
            [ReadOnly] public float edgeLength;
            [WriteOnly] public NativeArray<float4x4> transforms;

            public void Execute(int index)
            {
                NodeStaticState staticState = nodeStaticStates[index];
                NodeSculptorState sculptorState = nodeSculptorStates[index];
                NodeDynamicState dynamicState = nodeDynamicStates[index];

                float3 normal = float3.zero;
                float summedSquare = 0;
                float squaredSum = 0;
                // Collect the sum of (3x3) axis-aligned kernels around each fill to calculate the normal of the fill
                // The sum is weighted by the amount of fill in each node
                for (int axisIndex = 0; axisIndex < 3; axisIndex++)
                {
                    int3 axisVector = int3.zero;
                    int3 nAxisVector = int3.zero;
                    axisVector[axisIndex] = 1;
                    nAxisVector[axisIndex] = -1;
                    int3 axisNodePos = staticState.gridPosition + axisVector;
                    int3 nAxisNodePos = staticState.gridPosition + nAxisVector;
                    int axisNodeIndex = Grid.GridPositionToIndex(axisNodePos, gridExtent);
                    int nAxisNodeIndex = Grid.GridPositionToIndex(nAxisNodePos, gridExtent);
                    float axisFill = 0;
                    float nAxisFill = 0;
                    if (axisNodeIndex >= 0)
                    {
                        axisFill = nodeSculptorStates[axisNodeIndex].AbsoluteFill(nodeDynamicStates[axisNodeIndex]);
                    }

                    if (nAxisNodeIndex >= 0)
                    {
                        nAxisFill = nodeSculptorStates[nAxisNodeIndex].AbsoluteFill(nodeDynamicStates[nAxisNodeIndex]);
                    }


                    // Per axis, the +1 neighbour's fill minus the −1 neighbour's fill, so the
                    // unnormalised vector points toward more fill.
                    float fillDifference = (axisFill - nAxisFill);

                    normal[axisIndex] = fillDifference;

                    // One sum collects the absolute differences and the other collects the raw
                    // neighbour fills; the node's own fill enters neither.
                    summedSquare += math.abs(fillDifference);
                    squaredSum += axisFill + nAxisFill;
                }

                float fill = sculptorState.AbsoluteFill(dynamicState);

                // The shift is half the empty fraction of an edge along that vector, so a full
                // node stays centred.
                float3 offsetVector = new float3(normal * edgeLength * 0.5f * (1 - fill));
                float4x4 offsetTransform = float4x4.Translate((float3)staticState.localPosition + offsetVector);

                // ceil makes any fill above zero give a full edge, while zero fill gives zero
                // breadth.
                float breadth = math.ceil(fill) * edgeLength;
                float3 absVectorDiff = math.abs(normal);

                // Breadth is first scaled by the larger of the two sums, each capped at 1. Each
                // axis then shrinks by the empty fraction times that axis's fill difference. For
                // example, with fill 0.5, edge 1, a full +x neighbour and every other neighbour
                // empty: the scale is (0.5,1,1) and the offset is (0.25,0,0), so the box hugs the
                // +x face.
                float3 scaleMatrixScalars = new float3(breadth * math.max(math.min(summedSquare, 1), math.min(squaredSum, 1))) - new float3((1 - fill) * edgeLength * absVectorDiff);
                scaleMatrixScalars = math.max(scaleMatrixScalars, float3.zero);
                scaleMatrixScalars = (float3)staticState.initialScale * scaleMatrixScalars;
                float4x4 scaleTransform = float4x4.Scale(scaleMatrixScalars);

                // If any axis reaches zero (for example, a node with no filled neighbours), the
                // whole matrix is zeroed so the instance collapses entirely.
                if (math.any(scaleMatrixScalars == float3.zero))
                {
                    scaleTransform = float4x4.zero;
                }

                // Scale is applied first, then the translation.
                transforms[index] = math.mul(offsetTransform, scaleTransform);
            }
        }

        #endregion
    }
}

/*
 * Handles four jobs of a sediment chunk: collision bounds, fill queries, debug-render hooks and
 * the GPU data textures used for rendering. RefreshCollision fills the collision octree top-down,
 * splitting each parent's cell range in two on every axis, and ValidateCollision keeps the pool of
 * box colliders at the requested count. Every fill query turns a box into a grid volume and runs
 * one QueryRegionFillJob index per node in that volume. FillOutQueryResult then turns the two
 * counters into a fill proportion. The self query keeps persistent containers that are scheduled
 * each update and read once the jobs complete. Rendering sizes its 3D textures one texel larger
 * than the grid on each side, takes compute shader copies from pools at play time, and steps a
 * Changed, Propagating, Idle state machine.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine.Assertions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine.Jobs;
using UnityEngine.Profiling;
using UnityEngine.Pool;
using static Unity.Mathematics.math;

namespace Brivatia
{
	public partial class SedimentChunk : MonoBehaviour, ITransformChangeListener
	{
		// This method takes the maintained grid of root nodes and updates the corresponding octree with new data.
		void RefreshCollision()
		{
			// Depths are visited in order, so every parent node has been written before its
			// children read it back from the node array.
			if (collisionOctree.isCreated)
			{
				// This code sets up initial coordinates, visiting each depth of the octree and partitioning the nodes into groups of 8.
				// When there is an odd node size the minimum node (with the origin) will be the one to receive the extra unit of bias.
				int3 parentChildSize = gridExtents;
				// These starting values are used only by the root, which has no parent. For every
				// other node they are overwritten by its parent's values.
				int3 parentMaxNodePos = gridExtents - new int3(1, 1, 1);
				int3 parentOrigin = int3.zero;
				for (int depth = 0; depth <= octreeDepth; depth++) {
					int nodeCountAtDepth = NativeOctree<OctreeNode>.NodeCountAtDepth(depth);
					int nodeStartAtDepth = NativeOctree<OctreeNode>.StartingNodeIndexAtDepth(depth);
					int nodeEndAtDepthPlusOne = nodeStartAtDepth + nodeCountAtDepth; // exclusive (exclusive range is advantageous when interacting with system libraries)
					for (int nodeIndex = nodeStartAtDepth; nodeIndex < nodeEndAtDepthPlusOne; nodeIndex++) {
						NativeArray<OctreeNode> nodes = collisionOctree.octreeNodes;
						int nodeParentIndex = collisionOctree.GetNodeParentIndex(nodeIndex);
						if (nodeParentIndex >= 0) { // The root node has no parent and uses the initial origin and max node position.
							OctreeNode parentNode = nodes[nodeParentIndex];
							parentOrigin = parentNode.origin;
							// Each child spans ceil(size/2) cells, stored here minus one as an
							// inclusive span. For a parent of size 5 starting at 0 with max 4, the
							// span is 2: cell 0 covers 0..2 and cell 1 covers 3..4, so the lower
							// child gets the extra unit.
							parentChildSize = (int3)ceil((float3)parentNode.size / new float3(2f)) - new int3(1, 1, 1);
							parentMaxNodePos = parentNode.maxNodePos;
						}

						int3 nodeGridCoords = collisionOctree.GetGridCoordForNode(nodeIndex);
						// Each axis gives 0 or 1, which picks the lower or upper half of the
						// parent.
						int3 nodeCellIndex = nodeGridCoords % new int3(2); // Each node is an octree at [depth - 1]

						// The added cell index moves the upper child one past the lower child's
						// inclusive end, at origin + span.
						int3 nodeOrigin = parentOrigin + parentChildSize * nodeCellIndex + nodeCellIndex;
						// Clamping to the parent's max stops the upper child of an odd-sized
						// parent from running past it. The size is inclusive, hence the +1.
						int3 nodeMaxNodePos = min(nodeOrigin + parentChildSize, parentMaxNodePos);
						int3 nodeSize = (nodeMaxNodePos - nodeOrigin) + new int3(1, 1, 1);

						nodes[nodeIndex] = new OctreeNode {
							origin = nodeOrigin,
							size = nodeSize,
							minNodePos = nodeOrigin,
							maxNodePos = nodeMaxNodePos,
						};
					}
				}
			}
		}

		void ValidateCollision()
		{
			// Only fool with the collider objects after this component has completed its own initialization.
			if (collisionGameObject != null && boxColliders != null && boxColliders.Count != maxColliderCount) {

				// If the desired collider count has been reduced below what we have, cleanup the extraneous ones.
				if (maxColliderCount < boxColliders.Count) {
					// Colliders are removed from the end of the list. Outside play mode the
					// component is not destroyed here; it is only dropped from the list.
					for (int i = boxColliders.Count; i > maxColliderCount; i--) {
						var collider = boxColliders[i - 1];
						if (Application.IsPlaying(collider)) {
							Destroy(collider);
						}
						boxColliders.Remove(collider);
					}
					// The list capacity is trimmed to match the smaller count.
					boxColliders.Capacity = maxColliderCount;
				}
				// Otherwise if the desired collider count has been increased, create more to match the count.
				else {
					for (int i = boxColliders.Count; i < maxColliderCount; i++) {
						var collider = collisionGameObject.AddComponent<BoxCollider>();
						// New colliders start disabled; this method never enables them.
						collider.enabled = false;
						boxColliders.Add(collider);
					}
				}
			}

			// Validate newly introduced fields
			octreeDepth = math.max(0, octreeDepth);
			// These clamps run after the resize above, so a count raised here takes effect on the
			// next call.
			maxColliderCount = math.max(maxColliderCount, octreeLeafNodeCount);
			// Each axis of the extra collider size is held at a minimum of 1.
			colliderExtraSize = math.max(new float3(1f), colliderExtraSize);
		}

		void OnDrawGizmosSelected()
		{
		}

		void SetupDebugRender() { }
		void TearDownDebugRender() { }

		void ResizeDebugRender() { }

		void RefreshDebugRender() { }

		/// <summary>
		/// All the debug hooks here have empty bodies. This one passes its dependency through so a
		/// chained job handle stays intact.
		/// </summary>
		JobHandle ScheduleDebugRendererUpdateJobs(JobHandle dependency) { return dependency; }

		void OnDebugRendererUpdateJobsCompleted() { }

		void EnableDebugRender() { }

		void DisableDebugRender() { }

		void DebugCameraBeginsRendering(UnityEngine.Rendering.ScriptableRenderContext renderContext,  Camera camera)
		{
			// Forwards the camera render callback to DebugRender, which does nothing.
			DebugRender(camera);
		}

		internal void DebugRender(Camera camera = null)
		{
		}
	}

	// Query
	partial class SedimentChunk
	{
		/// <summary>
		/// This holds the result of the last completed self query, and its default value until the
		/// first one completes.
		/// </summary>
		public QueryResult selfQueryResult => _selfQueryResult;
		public bool doesSelfQueryDuringUpdate => querySelfDuringUpdate;

		void SetupSelfQuery()
		{
			// Containers exist only in play mode with self query on. Disposing first releases any
			// containers left from an earlier setup.
			if (Application.isPlaying && querySelfDuringUpdate) {
				selfQueryJobResultContainers.Dispose();
				selfQueryJobResultContainers.Allocate(Allocator.Persistent);
			}
		}

		void TearDownSelfQuery()
		{
			selfQueryJobResultContainers.Dispose();
		}

		void ValidateSelfQuery()
		{
			// Brings the containers in line with the querySelfDuringUpdate toggle when it changes
			// while the chunk is active in play mode.
			if (Application.isPlaying && isActiveAndEnabled) {
				if (querySelfDuringUpdate && !selfQueryJobResultContainers.isCreated) {
					selfQueryJobResultContainers.Dispose();
					selfQueryJobResultContainers.Allocate(Allocator.Persistent);
				} else if (!querySelfDuringUpdate && selfQueryJobResultContainers.isCreated) {
					selfQueryJobResultContainers.Dispose();
				}
			}
		}

		JobHandle ScheduleSelfQueryJobs(JobHandle dependency)
		{
			if (selfQueryJobResultContainers.isCreated) {
				// Reset clears the counters from the previous run. The query box is the chunk's
				// own local bounds, with no rotation.
				selfQueryJobResultContainers.Reset();
				var obb = new QueryObb {
					center = localBounds.center,
					rotation = quaternion.identity,
					extents = localBounds.extents
				};
				// The self query reads volatileDynamicStateContainer rather than the active
				// dynamic state container.
				return ScheduleQueryJob(obb, dependency, selfQueryJobResultContainers, out selfQueryRegionFillJob, volatileDynamicStateContainer);
			} else {
				return dependency;
			}
		}

		void OnSelfQueryJobsCompleted()
		{
			if (selfQueryJobResultContainers.isCreated) {
				// This must run only after the scheduled jobs complete, otherwise the counters may
				// hold partial values.
				_selfQueryResult = FillOutQueryResult(selfQueryRegionFillJob);
			}
		}

		/// Calculates the grid coordinates nearest to the provided (obb) volume.
		public static QueryGridVolume CalculateQueryGridVolume(QueryObb queryLocalObb, float edgeLength, int3 gridSize)
		{
			// LocalToWorldBounds gives the axis-aligned half extents of the rotated box. The grid
			// origin is its min corner divided by edgeLength, truncated and clamped to at least 0.
			// The size is the ceiling of the box's far edge in cells minus the origin. Example:
			// edge 1, center 2.5, extents 1, no rotation. The min corner 1.5 gives origin 1, and
			// (2 + 1.5) - 1 = 2.5 gives size 3, covering cells 1..3.
			float3 centerOffset = default;
			float3 queryWorldObbExtents = default;
			Bounding.LocalToWorldBounds(
				queryLocalObb.rotation,
				queryLocalObb.center,
				queryLocalObb.extents,
				ref centerOffset, ref queryWorldObbExtents
			);

			float3 edgeLengthVector = new float3(edgeLength);

			// Center minus the half extents is the box's min corner in local units.
			float3 queryOriginToCenter = queryLocalObb.center - queryWorldObbExtents;
			// Terminate at start boundary
			float3 startedGridCoordsExact = (queryOriginToCenter / edgeLengthVector);
			int3 origin = max((int3)startedGridCoordsExact, int3.zero);
			// Terminate at end boundary
			float3 endedGridCoordsExact = (queryWorldObbExtents * 2f + queryOriginToCenter) / edgeLengthVector - origin;

			return new QueryGridVolume {
				origin = origin,
				// Only take up space up to the end
				size = min((int3)ceil(endedGridCoordsExact), gridSize),
			};
		}

		public QueryObb ConvertWorldQueryObbToLocal(QueryObb worldQueryObb)
		{
			// Only rotation and center are converted to chunk space; extents are copied as given.
			return new QueryObb {
				rotation = mul(inverse(transform.rotation), worldQueryObb.rotation),
				center = transform.InverseTransformPoint(worldQueryObb.center),
				extents = worldQueryObb.extents
			};
		}

		QueryGridVolume CalculateQueryGridVolume(QueryObb queryLocalObb)
		{
			return CalculateQueryGridVolume(queryLocalObb, edgeLength, gridExtents);
		}

		/// <summary>
		/// The proportion is fill count divided by capacity count, clamped to [0,1]. With zero
		/// capacity it stays 0 instead of dividing by zero. Example: 30 filled nodes out of 40 with
		/// capacity gives 0.75.
		/// </summary>
		internal static QueryResult FillOutQueryResult(QueryRegionFillJob queryJob)
		{
			var queryResult = new QueryResult {
				nodesWithCapacityCount = queryJob.nodesWithCapacityAccumulator.value,
				nodesWithFillCount = queryJob.nodesWithFillAccumulator.value,
			};

			queryResult.nodesWithAnyFillProportion = 0f;
			if (queryResult.nodesWithCapacityCount > 0) {
				queryResult.nodesWithAnyFillProportion = saturate((float)queryJob.nodesWithFillAccumulator.value / (float)queryJob.nodesWithCapacityAccumulator.value);
			}

			return queryResult;
		}

		/// Note: This is a synchronous and allocating call. You probably want
		/// to use the ScheduleQueryJob variant.
		/// The boundary volume is specified by a shape called an OBB, which stands for "Oriented Bounding Box",
		/// given in the local space of this chunk.
		public void QueryFill(QueryObb queryLocalObb, out QueryResult result)
		{
			var queryGridVolume = CalculateQueryGridVolume(queryLocalObb);
			int nodeCount = queryGridVolume.nodeCount;

			// Initialize struct fields with the current settings on the chunk, which should stay fixed.
			queryRegionFillJob.nodeStaticStates = nodeStaticStates;
			queryRegionFillJob.nodeSculptorStates = nodeSculptorStatesDoubleBuffer.activeBuffer;
			queryRegionFillJob.nodeDynamicStates = activeDynamicStateContainer;
			queryRegionFillJob.gridExtents = gridExtents;
			queryRegionFillJob.queryVolume = queryGridVolume;
			queryRegionFillJob.useQueryObb = true;
			queryRegionFillJob.queryObb = queryLocalObb;
			// This overwrites the shared member job's fields on every call. The accumulators are
			// disposed only after FillOutQueryResult has read them, so that order has to hold.
			queryRegionFillJob.nodesWithCapacityAccumulator = new NativeAccumulatorInt(allocator: Allocator.TempJob);
			queryRegionFillJob.nodesWithFillAccumulator = new NativeAccumulatorInt(allocator: Allocator.TempJob);

			// There is one job index per node in the grid volume, in batches of 16. Complete makes
			// the call blocking.
			JobHandle job = queryRegionFillJob.Schedule(arrayLength: nodeCount, innerloopBatchCount: 16);
			job.Complete();

			result = FillOutQueryResult(queryRegionFillJob);

			queryRegionFillJob.nodesWithFillAccumulator.Dispose();
			queryRegionFillJob.nodesWithCapacityAccumulator.Dispose();
		}

		/// Note: This is a synchronous and allocating call. You probably want
		/// to use the ScheduleQueryJob variant.
		/// Queries the nodes inside the supplied grid volume, without an obb.
		public void QueryFill(QueryGridVolume queryVolume, out QueryResult result)
		{
			// Initialize struct fields with the current settings on the chunk, which should stay fixed.
			int nodeCount = queryVolume.size.x * queryVolume.size.y * queryVolume.size.z;
			// Same setup as the OBB overload, except the node count is the product of the volume's
			// sizes and useQueryObb is false.
			queryRegionFillJob.nodeStaticStates = nodeStaticStates;
			queryRegionFillJob.nodeSculptorStates = nodeSculptorStatesDoubleBuffer.activeBuffer;
			queryRegionFillJob.nodeDynamicStates = activeDynamicStateContainer;
			queryRegionFillJob.gridExtents = gridExtents;
			queryRegionFillJob.queryVolume = queryVolume;
			queryRegionFillJob.useQueryObb = false;
			queryRegionFillJob.nodesWithCapacityAccumulator = new NativeAccumulatorInt(allocator: Allocator.TempJob);
			queryRegionFillJob.nodesWithFillAccumulator = new NativeAccumulatorInt(allocator: Allocator.TempJob);

			JobHandle job = queryRegionFillJob.Schedule(arrayLength: nodeCount, innerloopBatchCount: 16);
			job.Complete();

			result = FillOutQueryResult(queryRegionFillJob);

			queryRegionFillJob.nodesWithFillAccumulator.Dispose();
			queryRegionFillJob.nodesWithCapacityAccumulator.Dispose();
		}

		internal JobHandle ScheduleQueryJob(QueryObb queryObb, JobHandle dependency, out QueryRegionFillJob queryJob)
		{
			QueryJobResultContainers queryJobResultContainers = new();
			// These TempJob containers are not disposed here. They reach the caller through
			// queryJob's accumulators, and the caller must dispose them after the job completes.
			queryJobResultContainers.Allocate(Allocator.TempJob);

			return ScheduleQueryJob(queryObb, dependency, queryJobResultContainers, out queryJob);
		}

		internal JobHandle ScheduleQueryJob(QueryObb queryObb, JobHandle dependency, QueryJobResultContainers queryResultContainers, out QueryRegionFillJob queryJob, NativeArray<NodeDynamicState> nodeDynamicStates = default)
		{
			// Calculate the grid volume covered by the query obb.
			QueryGridVolume queryGridVolume = CalculateQueryGridVolume(queryObb);
			int nodeCount = queryGridVolume.nodeCount;

			// Initialize struct members
			queryJob = new QueryRegionFillJob {
				gridExtents = gridExtents,
				nodeDynamicStates = nodeDynamicStates.IsCreated ? nodeDynamicStates : activeDynamicStateContainer,
				nodeSculptorStates = nodeSculptorStatesDoubleBuffer.activeBuffer,
				nodeStaticStates = nodeStaticStates,
				queryObb = queryObb,
				queryVolume = queryGridVolume,
				useQueryObb = true,
				nodesWithCapacityAccumulator = queryResultContainers.nodesWithCapacityAccumulator,
				nodesWithFillAccumulator = queryResultContainers.nodesWithFillAccumulator,
			};

			// The job runs after dependency; the returned handle must complete before the counters
			// are read.
			return queryJob.Schedule(nodeCount, 16, dependency);
		}
	}

	// Rendering
	partial class SedimentChunk
	{
		/// <summary>
		/// The texture adds one border texel on each side of the grid. Example: gridExtents 4 on
		/// every axis gives 6^3 = 216 texels.
		/// </summary>
		int3 textureSize => gridExtents + new int3(2, 2, 2);
		int texelCount => textureSize.x * textureSize.y * textureSize.z;

		/// <summary>
		/// This is the mesh instance count per axis: the grid's length along that axis divided by
		/// the scaled mesh size, rounded, with a minimum of 1. A mesh size of zero or less on any
		/// axis gives 1. Example: 12 cells at edge 0.5 is 6 units; with a scaled mesh of 2.5 that
		/// is 2.4, so 2 blocks, each instanceSize 3.
		/// </summary>
		int3 blocks {
			get {
				if (cmin(meshSize) <= 0f) {
					return new int3(1, 1, 1);
				}

				var scaledMeshSize = (float3)(meshSize * uniformMeshScale);
				return max(
					new int3(round(new float3(gridExtents) * edgeLength / scaledMeshSize)),
					new int3(1, 1, 1)
				);
			}
		}

		float3 instanceSize => (new float3(gridExtents) * edgeLength) / (float3)blocks;

		bool visualsAreValid => selectedInstanceMaterial != null && selectedInstanceMeshData != null;

		float evalWobbleAmplitude
		{
			get
			{
				// An unmeltable chunk forces no wobble, limited mesh detail and the default melt
				// scale, whatever the fields say.
				if (unmeltable) {
					return 0;
				}

				return wobbleAmplitude;
			}
		}

		float evalMeltSinkAmount
		{
			get
			{
				// Melt sink is also turned off while any reality-melting meshes or skinned meshes
				// are present.
				if (unmeltable || hasRealityMeltingObjects) {
					return 0f;
				}

				return meltSinkAmount;
			}
		}

		bool evalLimitMeshDetail
		{
			get
			{
				if (unmeltable) {
					return true;
				}

				return limitMeshDetail;
			}
		}

		float realityMeltScale
		{
			get
			{
				if (unmeltable) {
					return defaultRealityMeltScale;
				}

				if (!enableRealityMeltScaleOverride) {
					return defaultRealityMeltScale;
				}

				return overrideRealityMeltScale;
			}
		}

		bool hasRealityMeltingObjects => hasRealityMeltingMeshes || hasRealityMeltingSkinnedMeshes;

		internal FillDataTextureState currentFillDataTextureState => fillDataTextureState;

		float maxMeltGlowDistance
		{
			get
			{
				// A set meltGlowAxis takes precedence over both the per-chunk override and the
				// global setting.
				if (meltGlowAxis != null) {
					return 4f;
				}

				if (enableMeltGlowDistanceOverride) {
					return meltGlowDistanceOverride;
				}

				return SedimentSettings.instance.sedimentChunkMeltGlowDistance;
			}
		}

		float maxRegrowGlowDistance
		{
			get
			{
				// The fixed regrow distance applies only when the chunk is unmeltable and also has
				// reality-melting objects. Otherwise it matches the melt glow distance.
				if (unmeltable && hasRealityMeltingObjects) {
					return 1.5f;
				}

				return maxMeltGlowDistance;
			}
		}

		static ComputeShader CreateProcessFillDataTextureCompute()
		{
			// The source shader is loaded on demand if static init has not run yet. Each chunk
			// gets its own instance because it sets its own parameters on it.
			if (s_SedimentChunkProcessTextureCs == null) {
				StaticInitSedimentChunkRenderer();
			}

			return Instantiate(s_SedimentChunkProcessTextureCs);
		}

		static ComputeShader CreateSedimentChunkTransformsCompute()
		{
			if (s_SedimentChunkTransformsCs == null) {
				StaticInitSedimentChunkRenderer();
			}

			return Instantiate(s_SedimentChunkTransformsCs);
		}

		static ComputeShader CreateSedimentChunkFragmentTransformsCompute()
		{
			if (s_SedimentChunkFragmentTransformsCs == null) {
				StaticInitSedimentChunkRenderer();
			}

			return Instantiate(s_SedimentChunkFragmentTransformsCs);
		}

		static void DestroyPooledRenderComputeShader(ComputeShader computeShader)
		{
			if (computeShader) {
				SedimentUtil.DestroyObjectAppropriately(computeShader);
			}
		}

		static ComputeShader GetProcessFillDataTextureComputeShaderFromPool()
		{
			// In play mode instances come from the pools; otherwise a fresh instance is made on
			// every call.
			if (Application.isPlaying) {
				return s_SedimentChunkProcessTextureComputePool.Get();
			} else {
				return CreateProcessFillDataTextureCompute();
			}
		}

		static ComputeShader GetSedimentChunkTransformsComputeShaderFromPool()
		{
			if (Application.isPlaying) {
				return s_SedimentChunkTransformsComputePool.Get();
			} else {
				return CreateSedimentChunkTransformsCompute();
			}
		}

		static ComputeShader GetSedimentChunkFragmentTransformsComputeShaderFromPool()
		{
			if (Application.isPlaying) {
				return s_SedimentChunkFragmentTransformsComputePool.Get();
			} else {
				return CreateSedimentChunkFragmentTransformsCompute();
			}
		}

		static void ClearPools()
		{
			s_SedimentChunkFragmentTransformsComputePool.Clear();
			s_SedimentChunkTransformsComputePool.Clear();
			s_SedimentChunkProcessTextureComputePool.Clear();
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
		static void StaticInitSedimentChunkRenderer()
		{
			// The pools reject double releases and keep up to 2048 idle instances; released
			// instances beyond that are destroyed through DestroyPooledRenderComputeShader. The
			// fragment pool's create function instantiates directly, without the load-on-demand
			// check.
			SedimentLayer = LayerMask.NameToLayer("Sediment");

			var ProcessTextureCsInitialCapacity = 512;
			var ProcessTextureCsMaxSize = 2048;

			// Setup computes
			s_SedimentChunkProcessTextureCs = Resources.Load<ComputeShader>("SedimentChunkProcessTexture");
			s_SedimentChunkProcessTextureComputePool = new ObjectPool<ComputeShader>(
				CreateProcessFillDataTextureCompute,
				null,
				null,
				DestroyPooledRenderComputeShader,
				true,
				ProcessTextureCsInitialCapacity, ProcessTextureCsMaxSize
			);

			s_SedimentChunkTransformsCs = Resources.Load<ComputeShader>("SedimentChunkTransforms");
			s_SedimentChunkTransformsComputePool = new ObjectPool<ComputeShader>(
				CreateSedimentChunkTransformsCompute,
				null,
				null,
				DestroyPooledRenderComputeShader,
				true,
				ProcessTextureCsInitialCapacity, ProcessTextureCsMaxSize
			);

			s_SedimentChunkFragmentTransformsCs = Resources.Load<ComputeShader>("SedimentChunkFragmentTransforms");
			s_SedimentChunkFragmentTransformsComputePool = new ObjectPool<ComputeShader>(
				() => Instantiate(s_SedimentChunkFragmentTransformsCs),
				null,
				null,
				DestroyPooledRenderComputeShader,
				true,
				ProcessTextureCsInitialCapacity, ProcessTextureCsMaxSize
			);
		}

		/// <summary>
		/// Converts a texel index in the padded texture to a grid position, then subtracts 1 to
		/// undo the border. Example: with extents 4, padded position (1,1,1) becomes node (0,0,0).
		/// Border texels map outside the grid, so this is only meaningful for interior texels.
		/// </summary>
		[BurstCompile]
		static int TextureIndexToNodeIndex(int index, int3 gridExtents)
		{
			// Decode 3D grid position
			var gridPosition = Grid.IndexToGridPosition(index, gridExtents + new int3(2, 2, 2)) - 1;

			// Convert back to linear node index
			var nodeIndex = Grid.GridPositionToIndex(gridPosition, gridExtents);

			return nodeIndex;
		}

		/// <summary>
		/// Border texels are clamped onto the nearest edge node, and isBorder reports whether any
		/// axis was clamped. Example: with extents 4, padded x 0 becomes -1 and then 0, and padded
		/// x 5 becomes 4 and then 3, both flagged as border.
		/// </summary>
		[BurstCompile]
		static int TextureIndexToNearestValidNodeCoord(int index, int3 gridExtents, out bool isBorder)
		{
			// Decode 3D grid position
			var gridPosition = Grid.IndexToGridPosition(index, gridExtents + new int3(2, 2, 2)) - 1;

			// Clamp position into the valid node coordinates
			var edgeClamped = clamp(
				gridPosition,
				new int3(0, 0, 0),
				gridExtents - new int3(1, 1, 1)
			);

			isBorder = any(gridPosition != edgeClamped);
			var nodeIndex = Grid.GridPositionToIndex(edgeClamped, gridExtents);
			return nodeIndex;
		}

		/// <summary>
		/// These two are inverses: grid distance minus half a cell, times edgeLength, and back
		/// again. Example: edge 0.5 maps grid 2 to 0.75, and 0.75 maps back to 2.
		/// </summary>
		[BurstCompile]
		static float GridDistanceToWorldDistance(float distance, float edgeLength)
		{
			distance -= 0.5f;
			distance *= edgeLength;
			return distance;
		}

		[BurstCompile]
		static float WorldDistanceToGridDistance(float distance, float edgeLength)
		{
			distance /= edgeLength;
			distance += 0.5f;
			return distance;
		}

		/// <summary>
		/// Scales the distance by sdfDistanceScale, the same value given to the compute shader as
		/// _SdfDistanceScale, and shifts it so zero sits mid-range. It then clamps to [0,1] and
		/// truncates to 16 bits. Example: 0 becomes 32767; anything at or beyond half the scale
		/// saturates at 0 or 65535.
		/// </summary>
		[BurstCompile]
		static ushort PackFillDistance(float distance)
		{
			distance /= sdfDistanceScale;
			distance += 0.5f;
			distance = saturate(distance);
			return (ushort)(distance * 0xffff);
		}

		[BurstCompile]
		static Color32 PackSculptorStyle(NodeSculptorState nodeSculptorState)
		{
			// Spin and scale styles share the red byte and shrink style uses the green byte; blue
			// and alpha are always zero.
			return new Color32(
				Packing.PackFloat2ToByte(
					new float2(
						(float)nodeSculptorState.spinStyle,
						(float)nodeSculptorState.scaleStyle
					)
				),
				Packing.PackFloat2ToByte(
					new float2(
						(float)nodeSculptorState.shrinkStyle,
						0f
					)
				),
				0,
				0
			);
		}

		void SetupVisualsDataTextures()
		{
			using var setupProfilerSample = s_SetupVisualsDataTexturesPerfMarker.Auto();

			// Create buffers
			{
				// The source textures are CPU-side Texture3Ds filled by jobs, and the result and
				// process textures are random-write RenderTextures. Clamp wrapping keeps border
				// sampling from wrapping to the opposite face.
				sourceFillDataTexture = new Texture3D(textureSize.x, textureSize.y, textureSize.z, TextureFormat.RGBA64, false);
				sourceFillDataTexture.name = gameObject.name + s_SourceFillDataTextureSuffix;
				sourceFillDataTexture.wrapMode = TextureWrapMode.Clamp;

				var texDescriptor = new RenderTextureDescriptor(textureSize.x, textureSize.y, RenderTextureFormat.ARGB64, 0);
				texDescriptor.dimension = UnityEngine.Rendering.TextureDimension.Tex3D;
				texDescriptor.volumeDepth = textureSize.z;
				texDescriptor.enableRandomWrite = true;

				fillDataTexture = new RenderTexture(texDescriptor);
				fillDataTexture.name = gameObject.name + s_FillDataTextureSuffix;

				// Create tex descriptor for processing passes
				var extendedRangeTexDescriptor = new RenderTextureDescriptor(textureSize.x, textureSize.y, RenderTextureFormat.RInt, 0);
				extendedRangeTexDescriptor.dimension = UnityEngine.Rendering.TextureDimension.Tex3D;
				extendedRangeTexDescriptor.volumeDepth = textureSize.z;
				extendedRangeTexDescriptor.enableRandomWrite = true;

				fillDataProcessXYTexture = new RenderTexture(extendedRangeTexDescriptor);
				fillDataProcessXYTexture.name = gameObject.name + s_FillDataProcessXYTextureSuffix;

				fillDataProcessZWTexture = new RenderTexture(extendedRangeTexDescriptor);
				fillDataProcessZWTexture.name = gameObject.name + s_FillDataProcessZWTextureSuffix;

				// Create style buffers
				styleDataTexture = new Texture3D(textureSize.x, textureSize.y, textureSize.z, TextureFormat.RGBA32, false);
				styleDataTexture.name = gameObject.name + s_StyleDataTextureSuffix;
				styleDataTexture.wrapMode = TextureWrapMode.Clamp;
			}

			// Load common convenience data
			noiseTexture = Resources.Load<Texture3D>("SimplexTile3D");

			// Setup computes
			{
				processFillDataTextureCompute = GetProcessFillDataTextureComputeShaderFromPool();
				processFillDataTextureCompute.name = gameObject.name + s_processFillDataTextureComputeSuffix;
				processFillDataTextureCompute.SetFloat("_SdfDistanceScale", sdfDistanceScale);
				processFillDataTextureCompute.SetFloat("_EdgeLength", edgeLength);
				processFillDataTextureCompute.SetVector(prop_AdjustSource, Vector4.zero);
				processFillDataTextureCompute.SetVector(prop_AdjustLastResult, Vector4.zero);
				// Kernels 0 and 1 are bound to the same four textures, so either kernel can run
				// against this chunk's data.
				processFillDataTextureCompute.SetTexture(0, "_SourceTexture", sourceFillDataTexture);
				processFillDataTextureCompute.SetTexture(1, "_SourceTexture", sourceFillDataTexture);
				processFillDataTextureCompute.SetTexture(0, "_ProcessXYTexture", fillDataProcessXYTexture);
				processFillDataTextureCompute.SetTexture(1, "_ProcessXYTexture", fillDataProcessXYTexture);
				processFillDataTextureCompute.SetTexture(0, "_ProcessZWTexture", fillDataProcessZWTexture);
				processFillDataTextureCompute.SetTexture(1, "_ProcessZWTexture", fillDataProcessZWTexture);
				processFillDataTextureCompute.SetTexture(0, "_ResultTexture", fillDataTexture);
				processFillDataTextureCompute.SetTexture(1, "_ResultTexture", fillDataTexture);
				processFillDataTextureCompute.SetVector("_ResultTextureSize", new Vector3(fillDataTexture.width, fillDataTexture.height, fillDataTexture.volumeDepth));
			} 

			// Initialize transition state
			elapsedSinceLastPropagate = 0;
			lastPropagateTime = Time.time;

			// Calculate processing dispatch thread group dimensions.
			float3 compactnessFactor = new float3(8, 8, 8);
			// Uses 8x8x8 thread groups, rounded up. Example: a texture 20 texels wide needs 3
			// groups on that axis.
			processFillDataTextureComputeThreadGroups = Vector3Int.CeilToInt((float3)textureSize / compactnessFactor);

			// Calculate propagation count
			propagationSteps = (int)ceil(length((float3)textureSize));

			// Calculate the full matrix to calculate "data" UVs for, from an input world position.
			localToDataMatrix
				= Matrix4x4.Scale(1f / (float3)textureSize)
				* Matrix4x4.Translate(Vector3.one)
				* Matrix4x4.Scale(1f / (float3)edgeLength);
		}

		void TearDownVisualsDataTextures()
		{
			// Return the compute shaders to the pool if we got one before.
			if (processFillDataTextureCompute) {
				// Only the process compute shader is returned to a pool. The RenderTextures are
				// released before they are destroyed, and each field is nulled so a second
				// teardown does nothing.
				s_SedimentChunkProcessTextureComputePool.Release(processFillDataTextureCompute);
				processFillDataTextureCompute = null;
			}

			if (styleDataTexture != null) {
				SedimentUtil.DestroyObjectAppropriately(styleDataTexture);
				styleDataTexture = null;
			}

			if (sourceFillDataTexture != null) {
				SedimentUtil.DestroyObjectAppropriately(sourceFillDataTexture);
				sourceFillDataTexture = null;
			}

			if (fillDataTexture) {
				fillDataTexture.Release();
				SedimentUtil.DestroyObjectAppropriately(fillDataTexture);
				fillDataTexture = null;
			}

			if (fillDataProcessXYTexture) {
				fillDataProcessXYTexture.Release();
				SedimentUtil.DestroyObjectAppropriately(fillDataProcessXYTexture);
				fillDataProcessXYTexture = null;
			}

			if (fillDataProcessZWTexture) {
				fillDataProcessZWTexture.Release();
				SedimentUtil.DestroyObjectAppropriately(fillDataProcessZWTexture);
				fillDataProcessZWTexture = null;
			}
		}

		void ResetVisualsDataTextures()
		{
			// Reset data textures
			resetDataTexturesJob.gridExtents = gridExtents;
			// The job writes straight into the textures' pixel data, so it must complete before
			// Apply uploads that data to the GPU.
			resetDataTexturesJob.styleDataTexture = styleDataTexture.GetPixelData<Color32>(0);
			resetDataTexturesJob.sourceFillDataTexture = sourceFillDataTexture.GetPixelData<v64>(0);
			resetDataTexturesJob.nodeSculptorStates = nodeSculptorStatesDoubleBuffer.activeBuffer;

			JobHandle jobHandle = resetDataTexturesJob.Schedule(arrayLength: texelCount, innerloopBatchCount: 16);
			jobHandle.Complete();

			// Needed to apply typical texture data to GPU
			styleDataTexture.Apply(false);
			sourceFillDataTexture.Apply(false);

			// The adjust vectors are zeroed before kernel 0 runs, and kernel 0 rebuilds the result
			// texture from the freshly uploaded source.
			processFillDataTextureCompute.SetVector(prop_AdjustSource, Vector4.zero);
			processFillDataTextureCompute.SetVector(prop_AdjustLastResult, Vector4.zero);

			processFillDataTextureCompute.Dispatch(0,
				processFillDataTextureComputeThreadGroups.x,
				processFillDataTextureComputeThreadGroups.y,
				processFillDataTextureComputeThreadGroups.z);
		}

		void UpdateFillDataTextureState()
		{
			// Changed starts propagation at step 0, and each later call advances one step until
			// propagationSteps is reached, then the state becomes Idle. With 11 steps, Idle comes
			// 11 calls after the switch to Propagating. Idle is left as it is.
			switch (fillDataTextureState) {
			case FillDataTextureState.Changed:
				propagationStep = 0;
				fillDataTextureState = FillDataTextureState.Propagating;
				break;
			case FillDataTextureState.Propagating:
				propagationStep++;
				if (propagationStep >= propagationSteps) {
					fillDataTextureState = FillDataTextureState.Idle;
				}
				break;
			}
		}
	}
}

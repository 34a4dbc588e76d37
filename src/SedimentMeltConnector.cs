/*
 * Links a melting sediment chunk to a puddle so that volume lost by chunk nodes shows up as fill
 * on the nearest puddle nodes. MapChunkToPuddle runs a Burst job that pairs each chunk node with
 * its closest puddle node and a volume-to-area coefficient, and it reruns whenever either
 * transform, the chunk node count, or chunk initialization changes. Each frame ScheduleUpdateJobs
 * either adds converted fill straight into the puddle's request accumulators or, when timeDelay is
 * positive, routes it through a per-node delay line that counts down and releases entries later.
 * CompleteUpdateJobs must run before native buffers are replaced, which MapChunkToPuddle does
 * itself.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia
{
	[ExecuteAlways]
	[DefaultExecutionOrder(10)]
	public class SedimentMeltConnector : MonoBehaviour
	{
		/// <summary>
		/// One chunk node's link to its puddle node: world-space endpoints for gizmo drawing, the
		/// factor that turns chunk fill loss into puddle fill, and the target puddle node index.
		/// </summary>
		public struct NodeConnection
		{
			public float3 startPosition;
			public float3 endPosition;
			public float fillTranslationCoefficient;
			public int puddleNodeIndex;
		}
		
		/// <summary>
		/// A pending amount of puddle fill that is released once timeRemaining has counted down to
		/// zero or below.
		/// </summary>
		public struct DelayedFillInfo
		{
			public float fillAmount;
			public float timeRemaining;
		}
		
		[Header("In Transit")]
		[Min(0)]
		[Tooltip("This multiplier affects how much liquid sediment is produced when melting the connected solid " +
		         "sediment chunk. Values less than 1 will reduce how much sediment is produced, values higher than 1 " +
		         "will increase it. Leaving it set to 1 will give the default behaviour.")]
		public float volumeToAreaMultiplier = 1;
		
		[Header("Source")] public SedimentChunk chunk;
		[Header("Destination")] public SedimentPuddle puddle;
		
		public bool hasDelay => timeDelay > 0;

		[Min(0)]
		[Tooltip("How much time delay there is between sediment in the chunk being metled and it appearing in the " +
		         "puddle. Use this if the chunk and its puddle are separated by distance, eg underwater or with " +
		         "an air gap")]
		public float timeDelay;

		/// <summary>
		/// The mapping exists only after MapChunkToPuddle has run with a valid, initialized chunk
		/// and an active puddle, and it is released again in OnDisable.
		/// </summary>
		public bool hasValidMapping => chunkToPuddleNodeMapping.IsCreated;

		public int connectionCount => nodeConnections.IsCreated ? nodeConnections.Length : 0;

		public int puddleSimulationNodeCount => puddle ? puddle.simulationNodeCount : 0;

		/// <summary>
		/// Initial delay line size: one entry per frame of delay per puddle node, at the faster of
		/// target frame rate and display refresh, never below 30. Example: refresh 60 and
		/// targetFrameRate -1 gives 60; with timeDelay 0.5 that is ceil(30) = 30 entries, so 100
		/// puddle nodes give 3000.
		/// </summary>
		private int delayLineBlockCount
		{
			get
			{
				if (puddleSimulationNodeCount > 0)
				{
					int displayRefreshRate = Screen.currentResolution.refreshRate;
					int monitorFrequencyLimit = Mathf.Max(Application.targetFrameRate, displayRefreshRate);
					monitorFrequencyLimit = Mathf.Max(30, monitorFrequencyLimit);
					int entriesPerPuddleNode = Mathf.CeilToInt(monitorFrequencyLimit * timeDelay);
					return puddleSimulationNodeCount * entriesPerPuddleNode;
				}
				return 0;
			}
		}

		private MapChunkNodesToPuddleNodesJob mapChunkNodesToPuddleNodesJob;
		private ApplyFillChangesToMappedPuddleNodesJob applyFillChangesToMappedPuddleNodesJob;
		private CacheFillChangesJob cacheFillChangesJob;
		private EnqueueCachedFillChangesJob enqueueCachedFillChangesJob;
		private UpdateDelayLineJob updateDelayLineJob;
		private ApplyDelayedFillChangesToPuddleNodesJob applyDelayedFillChangesToPuddleNodesJob;

		private NativeArray<int> chunkToPuddleNodeMapping;
		private NativeArray<NodeConnection> nodeConnections;
		
		private NativeParallelMultiHashMap<int, DelayedFillInfo> puddleNodesDelayLine;
		private NativeAccumulatorFloatArray puddleNodesDelayLineFillChangeCache;

		private JobHandle cachedJobHandle;
		private bool chunkInitializedSubscribed;

		/// <summary>
		/// If the chunk is already initialized the mapping is built and the connector registered
		/// now; otherwise a one-shot chunkInitialized handler does it later, and the flag stops a
		/// second subscription across repeated enables.
		/// </summary>
		private void OnEnable()
		{
			if (puddle)
			{
				puddle.transformChanged += OnPuddleTransformChanged;
			}

			if (chunk)
			{
				chunk.transformChanged += OnChunkTransformChanged;
				chunk.nodeCountChanged += OnChunkNodeCountChanged;
				chunk.chunkRemoved += OnChunkRemoved;
				if (chunk.initialized == true)
				{
					OnChunkInitialized();
				}
				else
				{
					if (chunkInitializedSubscribed == false)
					{
						chunk.chunkInitialized += OnChunkInitialized;
						chunkInitializedSubscribed = true;
					}
				}
			}

		}

		/// <summary>
		/// Registration is removed only in play mode, matching OnChunkInitialized, which adds it
		/// only in play mode. Native buffers are released here, so the mapping must be rebuilt
		/// after the next enable.
		/// </summary>
		private void OnDisable()
		{
			if (Application.isPlaying)
			{
				EnvironmentalSedimentSystem.RemoveMeltConnector(this);
			}
			
			if (puddle)
			{
				puddle.transformChanged -= OnPuddleTransformChanged;
			}
			
			if (chunk)
			{
				chunk.nodeCountChanged -= OnChunkNodeCountChanged;
				chunk.transformChanged -= OnChunkTransformChanged;
				chunk.chunkRemoved -= OnChunkRemoved;
			}

			if (chunk && chunkInitializedSubscribed)
			{
				chunk.chunkInitialized -= OnChunkInitialized;
				chunkInitializedSubscribed = false;
			}

			if (puddleNodesDelayLineFillChangeCache.IsCreated)
			{
				puddleNodesDelayLineFillChangeCache.Dispose();
			}
			if (puddleNodesDelayLine.IsCreated)
			{
				puddleNodesDelayLine.Dispose();
			}

			if (chunkToPuddleNodeMapping.IsCreated) chunkToPuddleNodeMapping.Dispose();
			if (nodeConnections.IsCreated) nodeConnections.Dispose();
		}

		/// <summary>
		/// Runs on inspector edits; a new timeDelay changes delayLineBlockCount, so the delay line
		/// and its per-node cache are reallocated at the new size, discarding any fill still in
		/// transit.
		/// </summary>
		private void OnValidate()
		{
			if (hasDelay && isActiveAndEnabled)
			{
				if (puddleNodesDelayLine.IsCreated)
				{
					puddleNodesDelayLine.Dispose();
				}
				puddleNodesDelayLine = new NativeParallelMultiHashMap<int, DelayedFillInfo>(delayLineBlockCount, Allocator.Persistent);

				if (puddleNodesDelayLineFillChangeCache.IsCreated)
				{
					puddleNodesDelayLineFillChangeCache.Dispose();
				}
				puddleNodesDelayLineFillChangeCache = new NativeAccumulatorFloatArray(puddleSimulationNodeCount, Allocator.Persistent);
			}
			else
			{
				if (puddleNodesDelayLine.IsCreated)
				{
					puddleNodesDelayLine.Dispose();
				}
			}
		}

		private void OnChunkTransformChanged()
		{
			MapChunkToPuddle();
		}

		private void OnPuddleTransformChanged()
		{
			MapChunkToPuddle();
		}

		private void OnChunkNodeCountChanged()
		{
			MapChunkToPuddle();
		}

		/// <summary>
		/// Unsubscribes itself first so the handler fires once per subscription.
		/// </summary>
		private void OnChunkInitialized()
		{
			if (chunk && chunkInitializedSubscribed == true)
			{
				chunk.chunkInitialized -= OnChunkInitialized;
				chunkInitializedSubscribed = false;
			}
			
			MapChunkToPuddle();
			if (Application.isPlaying)
			{
				EnvironmentalSedimentSystem.AddMeltConnector(this);
			}
		}

		/// <summary>
		/// Waits for running jobs so none keep reading chunk data while the chunk goes away.
		/// </summary>
		private void OnChunkRemoved()
		{
			CompleteUpdateJobs();
		}
		
		/// <summary>
		/// For each chunk node, finds the nearest puddle node in puddle local space and records the
		/// index and transfer coefficient.
		/// </summary>
		[BurstCompile]
		struct MapChunkNodesToPuddleNodesJob : IJobParallelFor
		{
			[ReadOnly] public NativeArray<SedimentChunk.NodeStaticState> chunkNodes;
			[ReadOnly] public NativeArray<SedimentPuddle.NodeStaticState> puddleNodes;
			[ReadOnly] public float chunkNodeVolume;
			
			[ReadOnly] public float4x4 chunkSpaceToPuddleSpace;
			[ReadOnly] public float4x4 chunkLocalToWorldSpace, puddleLocalToWorldSpace;
			[WriteOnly] public NativeArray<int> chunkToPuddleNodeMap;
			[WriteOnly] public NativeArray<NodeConnection> nodeConnections;

			public void Execute(int index)
			{
				var chunkNode = chunkNodes[index];
				// Chunk-local position moved into puddle-local space so distances compare against
				// the puddle nodes' local positions.
				var puddleSpacePosition = math.transform(chunkSpaceToPuddleSpace, chunkNode.localPosition);
				
				// Find closest puddle node (brute force)
				int closestIndex = -1;
				float closestDistanceSqr = float.MaxValue;
				for (int i = 0; i < puddleNodes.Length; i++)
				{
					var sqr = math.distancesq(puddleNodes[i].localPosition, puddleSpacePosition);
					if (sqr < closestDistanceSqr)
					{
						closestIndex = i;
						closestDistanceSqr = sqr;
					}
				}

				float closestNodeSquareMeters = (float)puddleNodes[closestIndex].surfaceArea; // e.g. the surface area of the puddle in m^2
				// Chunk node volume divided by puddle node area gives the fill height one full
				// chunk node adds. Example: volume 0.001 over area 0.01 gives 0.1; a zero-area
				// node gets 0 so nothing divides by zero.
				float nodeTransferMultiplier = closestNodeSquareMeters == 0 ? 0 : chunkNodeVolume / closestNodeSquareMeters;

				chunkToPuddleNodeMap[index] = closestIndex;
				nodeConnections[index] = new NodeConnection
				{
					startPosition = math.transform(chunkLocalToWorldSpace, chunkNode.localPosition),
					endPosition = math.transform(puddleLocalToWorldSpace, puddleNodes[closestIndex].localPosition),
					fillTranslationCoefficient = nodeTransferMultiplier,
					puddleNodeIndex = closestIndex,
				};
			}
		}

		/// <summary>
		/// Immediate path with no delay: a single-threaded pass over this frame's chunk fill
		/// changes, adding converted fill into the puddle's request accumulators.
		/// </summary>
		[BurstCompile]
		struct ApplyFillChangesToMappedPuddleNodesJob : IJob
		{
			[ReadOnly] public float volumeToAreaMultiplier;
			[ReadOnly] public NativeArray<SedimentChunk.FillChangeInfo> chunkFillChanges;
			[ReadOnly] public NativeArray<NodeConnection> nodeConnections;
			[ReadOnly] public NativeArray<int> chunkToPuddleNodeMap;
			[WriteOnly, NativeDisableContainerSafetyRestriction] public NativeAccumulatorFloatArray puddleFillRequests;

			public void Execute()
			{
				for (int i = 0; i < chunkFillChanges.Length; i++)
				{
					var chunkFillChange = chunkFillChanges[i];

					int puddleNodeIndex = chunkToPuddleNodeMap[chunkFillChange.nodeIndex];
					var connection = nodeConnections[chunkFillChange.nodeIndex];
					// Only indices inside the puddle's accumulator range are written.
					if (puddleNodeIndex >= 0 && puddleNodeIndex < puddleFillRequests.Length)
					{
						// A melt is a negative chunk fill change, so the sign is flipped. Example:
						// fillChange -0.2 with coefficient 0.1 and multiplier 1 gives +0.02;
						// positive chunk changes become negative and are clamped to 0 below, so
						// growth never drains the puddle.
						float puddleNodeFillDelta = -chunkFillChange.fillChange * connection.fillTranslationCoefficient;
						puddleNodeFillDelta *= volumeToAreaMultiplier;
						puddleFillRequests.Add(puddleNodeIndex, math.max(puddleNodeFillDelta, 0));
					}
				}
			}
		}

		/// <summary>
		/// First stage of the delay path: sums this frame's converted fill per puddle node into the
		/// cache, using the same conversion and clamping as the immediate path.
		/// </summary>
		[BurstCompile]
		struct CacheFillChangesJob : IJobParallelForDefer
		{
			[ReadOnly] public float volumeToAreaMultiplier;
			[ReadOnly] public NativeArray<SedimentChunk.FillChangeInfo> chunkFillChanges;
			[ReadOnly] public NativeArray<NodeConnection> nodeConnections;
			[ReadOnly] public NativeArray<int> chunkToPuddleNodeMap;
			[WriteOnly] public NativeAccumulatorFloatArray fillChangeCache;

			public void Execute(int fillChangeIndex)
			{
				var chunkFillChange = chunkFillChanges[fillChangeIndex];
				int puddleNodeIndex = chunkToPuddleNodeMap[chunkFillChange.nodeIndex];
				var connection = nodeConnections[chunkFillChange.nodeIndex];
				float puddleNodeFillDelta = -chunkFillChange.fillChange * connection.fillTranslationCoefficient;
				puddleNodeFillDelta *= volumeToAreaMultiplier;
				fillChangeCache.Add(puddleNodeIndex, math.max(puddleNodeFillDelta, 0));
			}
		}

		/// <summary>
		/// Turns each puddle node's summed cache value into at most one delay line entry timed at
		/// the full delay; nodes with nothing to add create no entry.
		/// </summary>
		[BurstCompile]
		struct EnqueueCachedFillChangesJob : IJobParallelFor
		{
			[ReadOnly] public float timeDelay;
			
			[ReadOnly] public NativeAccumulatorFloatArray cachedFillChanges;
			[WriteOnly] public NativeParallelMultiHashMap<int, DelayedFillInfo>.ParallelWriter delayLineWriter;

			public void Execute(int puddleNodeIndex)
			{
				var request = cachedFillChanges[puddleNodeIndex];
				if (request > 0)
				{
					var delayedFillInfo = new DelayedFillInfo
					{
						fillAmount = request,
						timeRemaining = timeDelay
					};
					delayLineWriter.Add(puddleNodeIndex, delayedFillInfo);
				}
			}
		}
		
		/// <summary>
		/// Counts down every pending entry of one puddle node by the frame's delta time.
		/// </summary>
		[BurstCompile]
		struct UpdateDelayLineJob : IJobParallelFor
		{
			[ReadOnly] public float deltaTime;
			[NativeDisableParallelForRestriction] public NativeParallelMultiHashMap<int, DelayedFillInfo> delayLine;

			public void Execute(int puddleNodeIndex)
			{
				if (delayLine.TryGetFirstValue(puddleNodeIndex, out var info, out var iterator))
				{
					do
					{
						info.timeRemaining -= deltaTime;
						delayLine.SetValue(info, iterator);
					}
					while (delayLine.TryGetNextValue(out info, ref iterator));
				}
			}
		}

		/// <summary>
		/// Removes entries whose time has run out and adds their fill to the puddle's request
		/// accumulator for that node; entries still counting down stay.
		/// </summary>
		[BurstCompile]
		struct ApplyDelayedFillChangesToPuddleNodesJob : IJobParallelFor
		{
			[NativeDisableParallelForRestriction] public NativeParallelMultiHashMap<int, DelayedFillInfo> delayLine;
			[WriteOnly, NativeDisableContainerSafetyRestriction] public NativeAccumulatorFloatArray puddleFillRequests;

			public void Execute(int puddleNodeIndex)
			{
				if (delayLine.TryGetFirstValue(puddleNodeIndex, out var info, out var iterator))
				{
					do
					{
						if (info.timeRemaining <= 0)
						{
							delayLine.Remove(iterator);
							puddleFillRequests.Add(puddleNodeIndex, info.fillAmount);
						}
					}
					while (delayLine.TryGetNextValue(out info, ref iterator));
				}
			}
		}

		/// <summary>
		/// Rebuilds the node mapping synchronously. Old buffers are disposed, so any jobs that
		/// might still read them are completed first; with a delay set the delay line and cache are
		/// also recreated, discarding fill in transit.
		/// </summary>
		internal void MapChunkToPuddle()
		{
			CompleteUpdateJobs();
			if (chunk && chunk.initialized && puddle && chunk.isActiveAndEnabled && puddle.isActiveAndEnabled)
			{
				var source = (float4x4)chunk.transform.localToWorldMatrix;
				var dest = (float4x4)puddle.transform.worldToLocalMatrix;
				// Puddle world-to-local times chunk local-to-world maps chunk-local points
				// directly into puddle-local space.
				var chunkSpaceToPuddleSpace = math.mul(dest, source);
				if (chunkToPuddleNodeMapping.IsCreated) chunkToPuddleNodeMapping.Dispose();
				chunkToPuddleNodeMapping = new NativeArray<int>(chunk.nodeCount, Allocator.Persistent);
				if (nodeConnections.IsCreated) nodeConnections.Dispose();
				nodeConnections = new NativeArray<NodeConnection>(chunk.nodeCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
				if (hasDelay)
				{
					if (puddleNodesDelayLine.IsCreated)
					{
						puddleNodesDelayLine.Dispose();
					}
					puddleNodesDelayLine = new NativeParallelMultiHashMap<int, DelayedFillInfo>(delayLineBlockCount, Allocator.Persistent);

					if (puddleNodesDelayLineFillChangeCache.IsCreated)
					{
						puddleNodesDelayLineFillChangeCache.Dispose();
					}
					puddleNodesDelayLineFillChangeCache = new NativeAccumulatorFloatArray(puddle.simulationNodeCount, Allocator.Persistent);
				}

				mapChunkNodesToPuddleNodesJob.chunkSpaceToPuddleSpace = chunkSpaceToPuddleSpace;
				mapChunkNodesToPuddleNodesJob.chunkLocalToWorldSpace = source;
				mapChunkNodesToPuddleNodesJob.puddleLocalToWorldSpace = puddle.transform.localToWorldMatrix;
				mapChunkNodesToPuddleNodesJob.chunkNodes = chunk.nodeStaticStateContainer;
				mapChunkNodesToPuddleNodesJob.puddleNodes = puddle.nodeStaticStateContainer;
				mapChunkNodesToPuddleNodesJob.chunkToPuddleNodeMap = chunkToPuddleNodeMapping;
				mapChunkNodesToPuddleNodesJob.nodeConnections = nodeConnections;
				mapChunkNodesToPuddleNodesJob.chunkNodeVolume = chunk.nodeVolume;
				var handle = mapChunkNodesToPuddleNodesJob.Schedule(chunk.nodeCount, 32);
				
				// Completed at once so the mapping is ready for the update jobs scheduled right
				// after it.
				handle.Complete();
			}
		}

		/// <summary>
		/// Chains this frame's transfer jobs after the given dependency and returns the final
		/// handle; with an inactive chunk or puddle the dependency is returned unchanged. The
		/// handle is stored for CompleteUpdateJobs.
		/// </summary>
		internal JobHandle ScheduleUpdateJobs(JobHandle dependency)
		{
			var handle = dependency;
			if (puddle && chunk && puddle.isActiveAndEnabled && chunk.isActiveAndEnabled)
			{
				// Builds the mapping on demand when the buffers have not been created yet.
				if (!hasValidMapping) MapChunkToPuddle();

				if (hasDelay)
				{
					cacheFillChangesJob.volumeToAreaMultiplier = volumeToAreaMultiplier;
					cacheFillChangesJob.chunkFillChanges = chunk.fillChangesList.AsDeferredJobArray();
					cacheFillChangesJob.chunkToPuddleNodeMap = chunkToPuddleNodeMapping;
					cacheFillChangesJob.nodeConnections = nodeConnections;
					cacheFillChangesJob.fillChangeCache = puddleNodesDelayLineFillChangeCache;

					// At most one entry per puddle node is added each frame, however short the frames are
					int delayLineCapacityNeeded = puddleNodesDelayLine.Count() + puddle.simulationNodeCount;
					if (puddleNodesDelayLine.Capacity < delayLineCapacityNeeded)
					{
						puddleNodesDelayLine.Capacity = delayLineCapacityNeeded;
					}

					enqueueCachedFillChangesJob.cachedFillChanges = puddleNodesDelayLineFillChangeCache;
					enqueueCachedFillChangesJob.delayLineWriter = puddleNodesDelayLine.AsParallelWriter();
					enqueueCachedFillChangesJob.timeDelay = timeDelay;

					// Entries enqueued this frame are also counted down this frame, because the
					// update job runs after the enqueue job.
					updateDelayLineJob.deltaTime = Time.deltaTime;
					updateDelayLineJob.delayLine = puddleNodesDelayLine;

					applyDelayedFillChangesToPuddleNodesJob.puddleFillRequests = puddle.nodeFillRequestAccumulators;
					applyDelayedFillChangesToPuddleNodesJob.delayLine = puddleNodesDelayLine;

					// Order matters: cache sums must be complete before enqueueing, and countdown
					// must precede release so expired entries are found in the same frame.
					handle = cacheFillChangesJob.Schedule(chunk.fillChangesList, 16, dependency);
					handle = enqueueCachedFillChangesJob.Schedule(puddle.simulationNodeCount, 16, handle);
					handle = updateDelayLineJob.Schedule(puddle.simulationNodeCount, 16, handle);
					// One batch, so a single worker removes entries from the delay line
					handle = applyDelayedFillChangesToPuddleNodesJob.Schedule(puddle.simulationNodeCount, puddle.simulationNodeCount, handle);
				}
				else
				{
					applyFillChangesToMappedPuddleNodesJob.volumeToAreaMultiplier = volumeToAreaMultiplier;
					applyFillChangesToMappedPuddleNodesJob.chunkFillChanges = chunk.fillChangesList.AsDeferredJobArray();
					applyFillChangesToMappedPuddleNodesJob.puddleFillRequests = puddle.nodeFillRequestAccumulators;
					applyFillChangesToMappedPuddleNodesJob.chunkToPuddleNodeMap = chunkToPuddleNodeMapping;
					applyFillChangesToMappedPuddleNodesJob.nodeConnections = nodeConnections;

					handle = applyFillChangesToMappedPuddleNodesJob.Schedule(dependency);
				}
			}

			cachedJobHandle = handle;
			return handle;
		}

		/// <summary>
		/// Blocks on the last scheduled chain, then clears the per-node cache so the next frame's
		/// sums start from zero instead of adding to this frame's.
		/// </summary>
		internal void CompleteUpdateJobs()
		{
			cachedJobHandle.Complete();
			if (puddleNodesDelayLineFillChangeCache.IsCreated)
			{
				puddleNodesDelayLineFillChangeCache.Reset();
			}
		}
		
		/// <summary>
		/// Draws faint cyan lines from each chunk node to its mapped puddle node using the world
		/// positions captured when the mapping was built.
		/// </summary>
		private void OnDrawGizmos()
		{
			Gizmos.matrix = Matrix4x4.identity;
			Gizmos.color = new Color(0.1f, 0.7f, 0.7f, 0.05f);

			if (chunk && puddle && chunk.isActiveAndEnabled && puddle.isActiveAndEnabled && nodeConnections.IsCreated)
			{
				for (int i = 0; i < chunk.nodeStaticStateContainer.Length; i++)
				{
					var connection = nodeConnections[i];
					Gizmos.DrawLine(connection.startPosition, connection.endPosition);
				}
			}
		}
	}
}

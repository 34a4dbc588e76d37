/*
 * Keeps one hidden, persistent coordinator for all sediment chunks, puddles, melt connectors,
 * chunk sculptors and asynchronous query listeners, and drives their per-frame jobs. Objects
 * register and unregister through the static Add and Remove methods. Update schedules one
 * dependency chain each frame: chunk updates first, then chunk queries, melt connectors after
 * chunks, puddles after connectors, and puddle queries last. LateUpdate completes the stages in
 * that same order and then hands the query results to listeners. Synchronous query and spotlight
 * helpers run on the main thread between frames. Debug rendering hooks the render pipeline's
 * per-camera callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brivatia;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Brivatia
{
	public class EnvironmentalSedimentSystem : MonoBehaviour
	{
		/// <summary>
		/// Both categories group the counters below in the profiler; the counters hold int values
		/// in count units.
		/// </summary>
		public static readonly ProfilerCategory ChunkProfilerCategory = new ProfilerCategory("Sediment Chunks");
		public static readonly ProfilerCategory PuddleProfilerCategory = new ProfilerCategory("Sediment Puddles");

		public static readonly ProfilerCounter<int> activeSedimentChunksProfilerCounter =	new ProfilerCounter<int>(ChunkProfilerCategory,		"Chunks Active",			ProfilerMarkerDataUnit.Count);
		public static readonly ProfilerCounter<int> activeSedimentChunkSculptorsProfilerCounter =	new ProfilerCounter<int>(ChunkProfilerCategory,		"Chunk Sculptors Active",	ProfilerMarkerDataUnit.Count);
		public static readonly ProfilerCounter<int> activeSedimentPuddlesProfilerCounter =	new ProfilerCounter<int>(PuddleProfilerCategory,	"Puddles Active",			ProfilerMarkerDataUnit.Count);

		//Sediment chunks
			public const int InitialChunkCapacity = 512;
			public const int MaxChunkCapacity = 2048; //Probably never going to reach this
			public static event Action<SedimentChunk> chunkAdded;
			public static event Action<SedimentChunk> chunkRemoved;
			public static event Action<SedimentChunk> sedimentChunkFillChanged;
			public static EnvironmentalSedimentSystem instance { get; private set; } = null;
			/// <summary>
			/// Registration order is preserved, and it sets the order in which update jobs are
			/// scheduled, completed and rendered.
			/// </summary>
			private List<SedimentChunk> sedimentChunks = new List<SedimentChunk>(InitialChunkCapacity);
			/// <summary>
			/// Holds one handle per chunk for the current frame; it is cleared at the start of each
			/// Update and combined into the handle below.
			/// </summary>
			private NativeList<JobHandle> chunkUpdateJobDependencies;
			/// <summary>
			/// LateUpdate completes this handle before it reads chunk state, and QueryChunks and
			/// RemoveChunk complete it before they touch a chunk.
			/// </summary>
			private JobHandle combinedChunkUpdateJobsHandle;

			//Sediment chunk queries
				private List<ISedimentChunkAsyncQueryListener> chunkQueries = new List<ISedimentChunkAsyncQueryListener>(64);
				/// <summary>
				/// Lets LateUpdate turn a query id back into its listener, and lets it skip ids
				/// whose listener was removed between scheduling and completion.
				/// </summary>
				private Dictionary<int, ISedimentChunkAsyncQueryListener> chunkQueryIdToListenerMap = new Dictionary<int, ISedimentChunkAsyncQueryListener>();
				private NativeList<JobHandle> queryChunkJobDependencies;
				/// <summary>
				/// Maps each query's uniqueId to every QueryRegionFillJob scheduled for it this
				/// frame; one query that overlaps three chunks has three entries.
				/// </summary>
				private MultiValueDictionary<int, SedimentChunk.QueryRegionFillJob> queryChunkJobResultsMap;
				private JobHandle combinedQueryChunkJobsHandle;
				
				/// <summary>
				/// For each query index, a flag is set when that query's AABB overlaps the bounds
				/// of any changed chunk. Each query scans linearly and stops at the first hit. With
				/// no changed chunks, every flag is false.
				/// </summary>
				[BurstCompile]
				internal struct IntersectBoundsJob : IJobParallelFor
				{
					[ReadOnly]	public NativeArray<Bounds> sceneSedimentBoundsArray;
					[ReadOnly]	public NativeArray<Bounds> queryBoundsArray;

					[WriteOnly]	public NativeArray<bool> queryIntersectsAnySceneSedimentArray;

					public void Execute(int index)
					{
						var queryBounds = queryBoundsArray[index];

						bool sedimentFound = false;

						for (int i = 0; i < sceneSedimentBoundsArray.Length; i++)
						{
							if (sceneSedimentBoundsArray[i].Intersects(queryBounds))
							{
								sedimentFound = true;

								break;
							}
						}

						queryIntersectsAnySceneSedimentArray[index] = sedimentFound;
					}
				}

				/// <summary>
				/// Holds the world bounds of chunks flagged hasChanged this frame and is refilled
				/// each Update; it is reused so no allocation happens per frame.
				/// </summary>
				private NativeList<Bounds> sedimentChunkBoundsNativeList;
				private NativeList<Bounds> sedimentChunkQueryBoundsNativeList;
				/// <summary>
				/// Indexed in the same order as chunkQueries; only the first chunkQueries.Count
				/// entries are written each frame.
				/// </summary>
				private NativeArray<bool>  sedimentChunkQueryShouldUpdateArray;

			//Sediment chunk sculptors
				public const int InitialChunkSculptorCapacity = 1024;
				public const int MaxChunkSculptorCapacity = 2048;
				private List<SedimentChunkSculptor> chunkSculptors = new List<SedimentChunkSculptor>(InitialChunkSculptorCapacity);
				/// <summary>
				/// Together these three values describe a fading global light. CastSpotlight sets
				/// them, Update pushes them to shaders, and Update then decays the power.
				/// </summary>
				private float staticSedimentChargeLightRange = 0;
				private float staticSedimentChargeLightPower = 0;
				private float3 staticSedimentChargeLightPosition = float3.zero;

		//Sediment puddles
			public const int InitialPuddleCapacity = 256;
			public const int MaxPuddleCapacity = 1024; //Probably never going to reach this
			public static event Action<SedimentPuddle.StateChangedEventInfo> sedimentPuddleStateChanged;
			public static event Action<SedimentPuddle> puddleAdded;
			public static event Action<SedimentPuddle> puddleRemoved;
			private List<SedimentPuddle> sedimentPuddles = new List<SedimentPuddle>(InitialPuddleCapacity);
			private NativeList<JobHandle> puddleUpdateJobDependencies;
			private JobHandle combinedPuddleUpdateJobsHandle;

			//Sediment puddle queries
				private List<ISedimentPuddleAsyncQueryListener> puddleQueries = new List<ISedimentPuddleAsyncQueryListener>(32);
				private Dictionary<int, ISedimentPuddleAsyncQueryListener> puddleQueryIdToListenerMap = new Dictionary<int, ISedimentPuddleAsyncQueryListener>(32);
				private NativeList<JobHandle> queryPuddleJobDependencies;
				/// <summary>
				/// Holds the ids of puddle queries that got at least one job this frame; Update
				/// keeps the list free of duplicates.
				/// </summary>
				private List<int> queryPuddleJobListenerIds = new List<int>(32);
				private JobHandle combinedPuddleQueryJobsHandle;

		//Melt connectors
			private List<SedimentMeltConnector> sedimentMeltConnectors = new List<SedimentMeltConnector>(32);
			public static event Action<SedimentMeltConnector> connectorAdded;
			public static event Action<SedimentMeltConnector> connectorRemoved;
			private NativeList<JobHandle> connectorUpdateJobDependencies;
			private JobHandle combinedConnectorUpdateJobsHandle;

		/// <summary>
		/// None matches no case in CastSpotlight's switch, so a None cast can only change the
		/// static-sediment light.
		/// </summary>
		public enum Action		{ None, Melt, Freeze }

		/// <summary>
		/// Runs at SubsystemRegistration, before the first scene loads, so the system exists before
		/// any sediment object registers itself.
		/// </summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void RuntimeInitOnLoad()
		{
			if (instance == false)
			{
				// Creating the GameObject with the component already attached runs Awake at once,
				// so the native containers exist before instance is assigned.
				GameObject gameObject = new GameObject("Environmental Sediment System", typeof(EnvironmentalSedimentSystem));
				gameObject.hideFlags = HideFlags.HideAndDontSave;
				// The instance check above uses Unity's object bool conversion, so a destroyed
				// instance counts as missing and a new one is created.
				instance = gameObject.GetComponent<EnvironmentalSedimentSystem>();

				DontDestroyOnLoad(gameObject);
			}
		}

		/// <summary>
		/// Each native container is disposed if it already exists and is then recreated, so running
		/// Awake again does not leak the previous persistent allocation. Initial sizes follow the
		/// managed lists' capacities.
		/// </summary>
		void Awake()
		{
			if (chunkUpdateJobDependencies.IsCreated)
				chunkUpdateJobDependencies.Dispose();

			if (queryChunkJobDependencies.IsCreated)
				queryChunkJobDependencies.Dispose();

			if (puddleUpdateJobDependencies.IsCreated)
				puddleUpdateJobDependencies.Dispose();

			// NativeList grows when more handles are added, so this capacity only avoids early
			// reallocations.
			chunkUpdateJobDependencies = new NativeList<JobHandle>(sedimentChunks.Capacity, Allocator.Persistent);
			queryChunkJobDependencies = new NativeList<JobHandle>(chunkQueries.Capacity, Allocator.Persistent);
			queryChunkJobResultsMap = new MultiValueDictionary<int, SedimentChunk.QueryRegionFillJob>();
			puddleUpdateJobDependencies = new NativeList<JobHandle>(sedimentPuddles.Capacity, Allocator.Persistent);
			queryPuddleJobDependencies = new NativeList<JobHandle>(puddleQueries.Capacity, Allocator.Persistent);

			if (connectorUpdateJobDependencies.IsCreated)
				connectorUpdateJobDependencies.Dispose();

			connectorUpdateJobDependencies = new NativeList<JobHandle>(sedimentMeltConnectors.Capacity, Allocator.Persistent);

			//Used in the intersect bounds job
			if (sedimentChunkBoundsNativeList.IsCreated)
				sedimentChunkBoundsNativeList.Dispose();

			sedimentChunkBoundsNativeList = new NativeList<Bounds>(sedimentChunks.Capacity, Allocator.Persistent);

			if (sedimentChunkQueryBoundsNativeList.IsCreated)
				sedimentChunkQueryBoundsNativeList.Dispose();

			sedimentChunkQueryBoundsNativeList = new NativeList<Bounds>(chunkQueries.Capacity, Allocator.Persistent);

			if (sedimentChunkQueryShouldUpdateArray.IsCreated)
				sedimentChunkQueryShouldUpdateArray.Dispose();

			sedimentChunkQueryShouldUpdateArray = new NativeArray<bool>(chunkQueries.Capacity, Allocator.Persistent);
		
			// Debug and visual rendering hangs off this callback; OnApplicationQuit removes it
			// before the containers are freed.
			RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
		}

		/// <summary>
		/// Unsubscribing first stops a camera callback from running against a half-torn-down
		/// system. Every persistent allocation from Awake is then released.
		/// </summary>
		private void OnApplicationQuit()
		{
			RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;

			if (sedimentChunkBoundsNativeList.IsCreated)
				sedimentChunkBoundsNativeList.Dispose();

			if (sedimentChunkQueryBoundsNativeList.IsCreated)
				sedimentChunkQueryBoundsNativeList.Dispose();

			if (sedimentChunkQueryShouldUpdateArray.IsCreated)
				sedimentChunkQueryShouldUpdateArray.Dispose();

			if (connectorUpdateJobDependencies.IsCreated)
				connectorUpdateJobDependencies.Dispose();

			if (queryPuddleJobDependencies.IsCreated)
				queryPuddleJobDependencies.Dispose();

			if (puddleUpdateJobDependencies.IsCreated)
				puddleUpdateJobDependencies.Dispose();

			if (queryChunkJobDependencies.IsCreated)
				queryChunkJobDependencies.Dispose();

			if (chunkUpdateJobDependencies.IsCreated)
				chunkUpdateJobDependencies.Dispose();

			// The object is flagged DontDestroyOnLoad, so it has to be destroyed explicitly here.
			Destroy(gameObject);
		}

		/// <summary>
		/// Decides which chunk queries must rerun this frame because a changed chunk overlaps them.
		/// The job is completed right away because Update reads the flags in the very next loop.
		/// </summary>
		private void RunSedimentChunkQueryBoundsIntersectionJob()
		{
			int sedimentChunkCount = sedimentChunks.Count;

			// Only chunks with hasChanged contribute, so a query over unchanged sediment is
			// flagged only through its own needsUpdate.
			sedimentChunkBoundsNativeList.Clear();

			for (int i = 0; i < sedimentChunkCount; i++)
			{
				if (sedimentChunks[i].hasChanged)
					sedimentChunkBoundsNativeList.Add(sedimentChunks[i].worldBounds);
			}

			sedimentChunkQueryBoundsNativeList.Clear();
			
			// The query bounds are added in chunkQueries order, so job index i lines up with
			// chunkQueries[i] when Update reads the flags.
			for (int i = 0; i < chunkQueries.Count; i++)
				sedimentChunkQueryBoundsNativeList.Add(chunkQueries[i].worldAabb);

			//Resize our query results array if necessary
			if (sedimentChunkQueryShouldUpdateArray.Length < chunkQueries.Capacity)
			{
				// The array is resized to the list's capacity rather than its count, so it is
				// reallocated less often. Uninitialized memory is acceptable because the job
				// writes every index below the query count before any index is read.
				sedimentChunkQueryShouldUpdateArray.Dispose();
				sedimentChunkQueryShouldUpdateArray = new NativeArray<bool>(chunkQueries.Capacity, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
			}

			var intersectTestJob = new IntersectBoundsJob()
			{
				sceneSedimentBoundsArray				= sedimentChunkBoundsNativeList.AsArray(),
				queryBoundsArray						= sedimentChunkQueryBoundsNativeList.AsArray(),

				queryIntersectsAnySceneSedimentArray	= sedimentChunkQueryShouldUpdateArray
			};

			int queryJobCount = sedimentChunkQueryBoundsNativeList.Length;
			// Each worker thread takes 32 query indices at a time; with 70 queries that makes
			// three batches.
			int innerLoopBatchCount = 32;
			
			JobHandle intersectBoundsJobHandle = intersectTestJob.Schedule(queryJobCount, innerLoopBatchCount);
			// Completing here blocks the main thread until the job finishes; with zero queries the
			// job has nothing to run.
			intersectBoundsJobHandle.Complete();
		}
		
		/// <summary>
		/// Clears last frame's handles and result maps, then builds this frame's job chain. Nothing
		/// is completed here except the bounds-intersection job.
		/// </summary>
		void Update()
		{
			// These lists must be cleared before scheduling, or old handles would be combined
			// again and stale query jobs reported in LateUpdate.
			chunkUpdateJobDependencies.Clear();
			queryChunkJobDependencies.Clear();
			queryChunkJobResultsMap.Clear();

			puddleUpdateJobDependencies.Clear();
			queryPuddleJobDependencies.Clear();
			queryPuddleJobListenerIds.Clear();

			connectorUpdateJobDependencies.Clear();

			int sedimentChunkCount = sedimentChunks.Count;

			// Must run before the chunk-query loop, which reads
			// sedimentChunkQueryShouldUpdateArray by query index.
			RunSedimentChunkQueryBoundsIntersectionJob();

			//Schedule all chunk update jobs in parallel and ask them to signal dependencies once all are completed
				for (int i = 0; i < sedimentChunkCount; i++)
				{
					var sedimentChunk = sedimentChunks[i];

					// Chunk update jobs have no dependency passed in, so they can all run in
					// parallel.
					chunkUpdateJobDependencies.Add(sedimentChunk.ScheduleUpdateJobs());
				}

				// The combined handle starts the query chain and is also the dependency for the
				// melt connectors.
				combinedChunkUpdateJobsHandle = JobHandle.CombineDependencies(chunkUpdateJobDependencies);

			//Queue all query jobs that are needed
			//Starting the chain from the chunks as dependencies
				JobHandle lastQueryChunkJobHandle = combinedChunkUpdateJobsHandle;

				// Each chunk query job depends on the previous one, starting from the combined
				// chunk updates. The jobs therefore run one after another and never overlap while
				// they write a shared results container.
				for (int i = 0; i < chunkQueries.Count; i++)
				{
					var query		= chunkQueries[i];

					var queryObb	= query.worldObb;
					var resultsContainer = query.resultContainers;

					// Every query is reset, even one that will not be rescheduled. A query that is
					// not rescheduled gets no entry in the results map, so its listener gets no
					// callback this frame.
					resultsContainer.Reset();

					// A query reruns when it asks for an update or when a changed chunk overlapped
					// it in the intersection job.
					if (query.needsUpdate || sedimentChunkQueryShouldUpdateArray[i])
					{
						for (int c = 0; c < sedimentChunks.Count; c++)
						{
							var sedimentChunk = sedimentChunks[c];

							// This AABB test only narrows the candidates; the exact oriented-box
							// test runs inside the job in the chunk's local space.
							if (sedimentChunk.worldBounds.Intersects(query.worldAabb))
							{
								var sedimentChunkQueryObb							= sedimentChunk.ConvertWorldQueryObbToLocal(queryObb);

								// The returned handle becomes the dependency for the next query
								// job, which extends the serial chain across chunks and queries.
								lastQueryChunkJobHandle = sedimentChunk.ScheduleQueryJob(sedimentChunkQueryObb, lastQueryChunkJobHandle, resultsContainer, out var queryJob);
								queryChunkJobDependencies.Add(lastQueryChunkJobHandle);

								// Each job is kept so LateUpdate can count it against its query;
								// only the count is used there.
								queryChunkJobResultsMap.Add(query.uniqueId, queryJob);
							}
						}
					}
				}

				// The combined query handle is completed in LateUpdate and before any chunk or
				// chunk query is removed.
				combinedQueryChunkJobsHandle = JobHandle.CombineDependencies(queryChunkJobDependencies);

			//Schedule melt connector update jobs
				for (int i = 0; i < sedimentMeltConnectors.Count; i++)
				{
					var sedimentMeltConnector = sedimentMeltConnectors[i];

					// Connectors wait only on the chunk updates, so they can run alongside the
					// chunk query jobs.
					connectorUpdateJobDependencies.Add(sedimentMeltConnector.ScheduleUpdateJobs(combinedChunkUpdateJobsHandle));
				}

				combinedConnectorUpdateJobsHandle = JobHandle.CombineDependencies(connectorUpdateJobDependencies);

			//Schedule all puddle update jobs
				for (int i = 0; i < sedimentPuddles.Count; i++)
				{
					var sedimentPuddle = sedimentPuddles[i];

					// Puddles wait on all connectors, so the order is chunks, then connectors,
					// then puddles.
					puddleUpdateJobDependencies.Add(sedimentPuddle.ScheduleUpdateJobs(combinedConnectorUpdateJobsHandle));
				}

				combinedPuddleUpdateJobsHandle = JobHandle.CombineDependencies(puddleUpdateJobDependencies);

			//Shape queries
				JobHandle lastQueryPuddleJobHandle = combinedPuddleUpdateJobsHandle;

				// Unlike chunk queries, every registered puddle query is rescheduled each frame
				// against every puddle whose bounds it overlaps.
				for (int i = 0; i < puddleQueries.Count; i++)
				{
					var query		= puddleQueries[i];

					var resultsContainer = query.resultContainers;
					resultsContainer.Reset();

					//Schedule query jobs
					var queryWorldAabb = query.worldAabb;

					// sedimentPuddleCount is the static property; it reads the same list through
					// instance.
					for (int p = 0; p < sedimentPuddleCount; p++)
					{
						var sedimentPuddle = sedimentPuddles[p];

						if (sedimentPuddle.worldBounds.Intersects(queryWorldAabb))
						{
							// Like the chunk queries, puddle query jobs form one serial chain that
							// starts after all puddle updates.
							lastQueryPuddleJobHandle = sedimentPuddle.ScheduleAsyncShapeQuery(query.queryInput, resultsContainer, lastQueryPuddleJobHandle);

							queryPuddleJobDependencies.Add(lastQueryPuddleJobHandle);
							// The listener id is recorded once, however many puddles it overlaps,
							// so LateUpdate reports each query once.
							if (!queryPuddleJobListenerIds.Contains(query.uniqueId)) queryPuddleJobListenerIds.Add(query.uniqueId);
						}
					}
				}

				// Flushing the batch below starts worker execution of everything scheduled above
				// without waiting for a Complete call.
				combinedPuddleQueryJobsHandle = JobHandle.CombineDependencies(queryPuddleJobDependencies);

			//Assume all jobs queued, we can call this now to be more efficient
			JobHandle.ScheduleBatchedJobs();

			// Packs the light position into xyz and its range into w for the shader global.
			Shader.SetGlobalVector("_GLOBAL_StaticSedimentChargeLight",			new float4(staticSedimentChargeLightPosition, staticSedimentChargeLightRange));
			Shader.SetGlobalFloat("_GLOBAL_StaticSedimentChargeLightPower",											staticSedimentChargeLightPower);

			// Power falls linearly to zero over twice the regrow glow cooldown. With a 2 second
			// cooldown it drops by 0.25 per second, so a full charge of 1 fades out in 4 seconds.
			// The max keeps it from going negative.
			staticSedimentChargeLightPower = math.max(0, staticSedimentChargeLightPower - (Time.deltaTime / (SedimentSettings.instance.sedimentChunkRegrowGlowCooldownTime * 2)));
		}

		/// <summary>
		/// Completes the stages in the order they were chained in Update, and finishes each
		/// object's jobs before any result is read.
		/// </summary>
		private void LateUpdate()
		{
			//Ensure all chunk update jobs are complete
			combinedChunkUpdateJobsHandle.Complete();

			// CompleteUpdateJobs lets each chunk run its own main-thread follow-up after the
			// shared handle has finished.
			for (int i = 0; i < sedimentChunks.Count; i++)
			{
				sedimentChunks[i].CompleteUpdateJobs();
			}

			//Handle chunk queries
			//Ensure all query jobs are complete
			combinedQueryChunkJobsHandle.Complete();

			//Process query job results
			//Note we don't just need the results containers, because those only encode the minimum and maximum required per query,
			//and not sum or proportions, so we need to include the job results in our calculations
			foreach (var resultJobs in queryChunkJobResultsMap)
			{
				// Ids whose listener has left the map since scheduling are skipped, so removed
				// listeners get no callback.
				int queryId = resultJobs.Key;

				if (!chunkQueryIdToListenerMap.TryGetValue(queryId, out var relatedQuery))
					continue;

				var jobs = resultJobs.Value;

				// The counts come from the listener's accumulators, which every job for this query
				// added into. The proportion is worked out afterwards from those totals.
				SedimentChunk.QueryResult combinedQueryResult = new SedimentChunk.QueryResult()
				{
					nodesWithAnyFillProportion	= 0,
					nodesWithCapacityCount		= relatedQuery.resultContainers.nodesWithCapacityAccumulator.value,
					nodesWithFillCount			= relatedQuery.resultContainers.nodesWithFillAccumulator.value
				};

				// The jobs are not read here; a query only gets a callback when at least one job
				// ran for it.
				if (jobs.Count > 0)
				{
					// Guards the division below. With zero capacity the proportion stays 0.
					if (combinedQueryResult.nodesWithCapacityCount > 0)
					{
						// For example, 30 filled nodes out of 40 with capacity gives 0.75;
						// saturate clamps the value to the range 0 to 1.
						combinedQueryResult.nodesWithAnyFillProportion = math.saturate((float) combinedQueryResult.nodesWithFillCount / (float) combinedQueryResult.nodesWithCapacityCount);
					}

					relatedQuery.OnAsyncQueryResult(combinedQueryResult);
				}
			}

			//Melt connectors
			combinedConnectorUpdateJobsHandle.Complete();

			// Connectors are finished before puddles, matching the schedule, because the puddle
			// jobs depended on them.
			for (int i = 0; i < sedimentMeltConnectors.Count; i++)
			{
				sedimentMeltConnectors[i].CompleteUpdateJobs();
			}

			//Ensure all puddle update jobs are complete
			combinedPuddleUpdateJobsHandle.Complete();

			// Puddle jobs are finished before the query results are read, though the query chain
			// already waited on them.
			for (int i = 0; i < sedimentPuddles.Count; i++)
			{
				sedimentPuddles[i].CompleteUpdateJobs();
			}

			//Handle puddle queries
				//Ensure all query jobs are complete
				combinedPuddleQueryJobsHandle.Complete();

				//Process query job results
				for (int i = 0; i < queryPuddleJobListenerIds.Count; i++)
				{
					// Each id appears once, because Update skipped duplicates.
					int queryId = queryPuddleJobListenerIds[i];

					if (!puddleQueryIdToListenerMap.TryGetValue(queryId, out var relatedQuery))
						continue;

					// The result is built from the containers that the query's jobs wrote, not
					// from per-job values.
					SedimentPuddle.FillOutShapeQueryResult(	relatedQuery.resultContainers, out var result);

					relatedQuery.OnAsyncQueryResult(result);
				}
		}
			
		//Chunks
		#region
		public static void AddChunk(SedimentChunk sedimentChunk)
		{
			// No duplicate check is made, so adding the same chunk twice schedules and renders it
			// twice.
			instance.sedimentChunks.Add(sedimentChunk);

			//Setup our defaults
			sedimentChunk.fillChanged += HandleIndividualChunkFillChangedEvent;

			// Subscribers are told after the chunk is already in the list and its fill events are
			// forwarded.
			chunkAdded?.Invoke(sedimentChunk);
		}
		/// <summary>
		/// The chunk is removed from the list first, then its own update jobs and all chunk query
		/// jobs are completed before unsubscribing. That way no running job still reads it when
		/// chunkRemoved fires.
		/// </summary>
		public static void RemoveChunk(SedimentChunk sedimentChunk)
		{
			if (instance.sedimentChunks.Remove(sedimentChunk))
			{
				sedimentChunk.CompleteUpdateJobs();
				// Query jobs may read this chunk, so the whole query chain is finished before the
				// chunk can be torn down.
				instance.combinedQueryChunkJobsHandle.Complete();

				sedimentChunk.fillChanged -= HandleIndividualChunkFillChangedEvent;

				chunkRemoved?.Invoke(sedimentChunk);
			}
		}

		/// <summary>
		/// Returns 0 when the system object does not exist or has been destroyed; Unity's object
		/// bool conversion covers both cases.
		/// </summary>
		public static int sedimentChunkCount
		{
			get
			{
				if (!instance)
					return 0;

				return instance.sedimentChunks.Count;
			}
		}
		public static int sedimentChunkSculptorCount
		{
			get
			{
				if (!instance)
					return 0;

				return instance.chunkSculptors.Count;
			}
		}

		/// <summary>
		/// Forwards one chunk's fill change to the static event, so listeners can watch every chunk
		/// with a single subscription.
		/// </summary>
		private static void HandleIndividualChunkFillChangedEvent(SedimentChunk sedimentChunk)
		{
			sedimentChunkFillChanged?.Invoke(sedimentChunk);
		}
		#endregion

		//Puddles
		#region
			private static void HandleIndividualPuddleStateChangedEvent(SedimentPuddle.StateChangedEventInfo stateChangedEventInfo)
			{
				sedimentPuddleStateChanged?.Invoke(stateChangedEventInfo);
			}

			/// <summary>
			/// Same pattern as AddChunk: the puddle is added to the list, its state-change event is
			/// forwarded, then puddleAdded is raised.
			/// </summary>
			public static void AddPuddle(SedimentPuddle sedimentPuddle)
			{
				instance.sedimentPuddles.Add(sedimentPuddle);

				//Setup our defaults
				sedimentPuddle.stateChanged += HandleIndividualPuddleStateChangedEvent;

				puddleAdded?.Invoke(sedimentPuddle);
			}
			/// <summary>
			/// Completes the puddle's jobs and the whole puddle query chain before unsubscribing,
			/// because query jobs may still read this puddle.
			/// </summary>
			public static void RemovePuddle(SedimentPuddle sedimentPuddle)
			{
				if (instance.sedimentPuddles.Remove(sedimentPuddle))
				{
					sedimentPuddle.CompleteUpdateJobs();
					// Waiting on the query chain also waits on the puddle update chain that it
					// depends on.
					instance.combinedPuddleQueryJobsHandle.Complete();

					sedimentPuddle.stateChanged -= HandleIndividualPuddleStateChangedEvent;

					puddleRemoved?.Invoke(sedimentPuddle);
				}
			}

			public static int sedimentPuddleCount
			{
				get
				{
					if (!instance)
						return 0;

					return instance.sedimentPuddles.Count;
				}
			}
		#endregion

		//Melt connectors
		#region
		public static void AddMeltConnector(SedimentMeltConnector meltConnector)
		{
			// Added connectors get update jobs from the next Update onward, scheduled after the
			// chunk updates.
			instance.sedimentMeltConnectors.Add(meltConnector);

			connectorAdded?.Invoke(meltConnector);
		}
		/// <summary>
		/// Only the connector's own jobs are completed; no query chain reads connectors.
		/// </summary>
		public static void RemoveMeltConnector(SedimentMeltConnector meltConnector)
		{
			if (instance.sedimentMeltConnectors.Remove(meltConnector))
			{
				// This must happen before connectorRemoved is raised, so subscribers never see a
				// connector with jobs still running.
				meltConnector.CompleteUpdateJobs();

				connectorRemoved?.Invoke(meltConnector);
			}
		}

		public static int sedimentMeltConnectorCount
		{
			get
			{
				if (!instance)
					return 0;

				return instance.sedimentMeltConnectors.Count;
			}
		}

		#endregion

		//Snow sim and VFX sculpting system
		#region
		public static void AddChunkSculptor(SedimentChunkSculptor chunkSculptor)
		{
			// Sculptors are only stored here; the system schedules no jobs for them.
			instance.chunkSculptors.Add(chunkSculptor);
		}

		/// <summary>
		/// Returns whether the sculptor was registered; removing one that was never added returns
		/// false and changes nothing.
		/// </summary>
		public static bool RemoveChunkSculptor(SedimentChunkSculptor chunkSculptor)
		{
			if (instance.chunkSculptors.Remove(chunkSculptor))
				return true;

			return false;
		}

		/// <summary>
		/// Appends to destinationList without clearing it, so the caller clears it first if it
		/// wants only this call's sculptors.
		/// </summary>
		public static void GetAllActiveChunkSculptors(IList<SedimentChunkSculptor> destinationList)
		{
			int sedimentChunkSculptorCount = EnvironmentalSedimentSystem.sedimentChunkSculptorCount;

			for (int i = 0; i < sedimentChunkSculptorCount; i++)
			{
				destinationList.Add(instance.chunkSculptors[i]);
			}
		}

		/// <summary>
		/// Appends only the sculptors whose AllowedForChunk accepts the given chunk;
		/// destinationList is not cleared first.
		/// </summary>
		public static void GetAllActiveChunkSculptorsForChunk(SedimentChunk sedimentChunk, IList<SedimentChunkSculptor> destinationList)
		{
			int sedimentChunkSculptorCount = EnvironmentalSedimentSystem.sedimentChunkSculptorCount;

			for (int i = 0; i < sedimentChunkSculptorCount; i++)
			{
				var sculptor = instance.chunkSculptors[i];

				// The filter is decided entirely by the sculptor.
				if (sculptor.AllowedForChunk(sedimentChunk))
				{
					destinationList.Add(sculptor);
				}
			}
		}
		#endregion

		//Misc/utility functions and helpers
		#region
		public static void CastSpotlight(float3 lightOrigin, float3 lightDirection, float maxDistance, float spotAngle, bool disableGlow = false) => CastSpotlight(lightOrigin, lightDirection, maxDistance, spotAngle, Action.Melt, disableGlow);

		/// <summary>
		/// Applies a melt or freeze spotlight to every chunk and puddle whose bounds overlap a cube
		/// around the light. It can also charge the global static-sediment light. Melt passes
		/// disableGlow on; freeze does not take it.
		/// </summary>
		public static void CastSpotlight(float3 lightOrigin, float3 lightDirection, float maxDistance, float spotAngle, Action action, bool disableGlow = false, bool affectsStaticSediment = false)
		{
			// Bounds takes a size, so doubling maxDistance reaches maxDistance on each side. A 5
			// unit light gives a 10 unit cube centred on the origin, whatever the light's
			// direction.
			var lightQueryAabb = new Bounds(lightOrigin, new float3(maxDistance * 2));

			// Each branch visits chunks before puddles and uses the same coarse AABB test; the
			// exact cone test is left to each object.
			switch (action)
			{
				case Action.Melt:
				{
					//Chunks
					{
						var chunks = instance.sedimentChunks;

						for (int i = 0; i < chunks.Count; i++)
						{
							var chunk = chunks[i];

							if (chunk.worldBounds.Intersects(lightQueryAabb))
							{
									chunk.CastMeltSpotlight(lightOrigin, lightDirection, maxDistance, spotAngle, disableGlow);
							}
						}
					}

					//Puddles
					{
						var puddles = instance.sedimentPuddles;

						for (int i = 0; i < puddles.Count; i++)
						{
							var puddle = puddles[i];

							if (puddle.worldBounds.Intersects(lightQueryAabb))
							{
								puddle.CastMeltSpotlight(lightOrigin, lightDirection, maxDistance, spotAngle, disableGlow);
							}
						}
					}
				}
				break;

				case Action.Freeze:
				{
					//Chunks
					{
						var chunks = instance.sedimentChunks;

						for (int i = 0; i < chunks.Count; i++)
						{
							var chunk = chunks[i];

							if (chunk.worldBounds.Intersects(lightQueryAabb))
							{
									chunk.CastFreezeSpotlight(	lightOrigin, lightDirection, maxDistance, spotAngle);
							}
						}
					}

					//Puddles
					{
						var puddles = instance.sedimentPuddles;

						for (int i = 0; i < puddles.Count; i++)
						{
							var puddle = puddles[i];

							if (puddle.worldBounds.Intersects(lightQueryAabb))
							{
								puddle.CastFreezeSpotlight(lightOrigin, lightDirection, maxDistance, spotAngle);
							}
						}
					}
				}
				break;
			}

			// Raises the static light to full power at the light's origin and range. Update pushes
			// it to shaders and then fades it each frame. This runs for any action, including
			// None.
			if (affectsStaticSediment)
			{
				instance.staticSedimentChargeLightPosition	= lightOrigin;
				instance.staticSedimentChargeLightRange		= maxDistance;
				instance.staticSedimentChargeLightPower		= 1;
			}
		}

		/// <summary>
		/// Adds sediment to the first puddle that accepts drip refills, overlaps the cube around
		/// the position, and reports success. The puddles are tried in registration order.
		/// </summary>
		public static void AddSedimentToPuddle(float3 position, float radius, float sedimentAmount)
		{
			// A radius of 1 gives a 2 unit cube centred on the position.
			var puddleQueryAabb = new Bounds(position, new float3(radius * 2));

			foreach (var sedimentPuddle in instance.sedimentPuddles)
			{
				//Only those that accept water refills
				if (!sedimentPuddle.allowFillingFromDrips)
					continue;

				// A cheap bounds rejection before asking the puddle to place the sediment.
				if (!sedimentPuddle.worldBounds.Intersects(puddleQueryAabb))
					continue;

				// Stops at the first success, so the amount is never split between puddles; if
				// none accept it, it is dropped.
				if (sedimentPuddle.AddSedimentAtPosition(position, sedimentAmount))
					break;
			}
		}
			
		/// <summary>
		/// Queries the chunks synchronously, after completing this frame's chunk updates. It
		/// returns false, with a zeroed result, when no chunk's bounds overlap the query.
		/// </summary>
		public static bool QueryChunks(SedimentChunk.QueryObb queryWorldObb, Bounds queryWorldAabb, out SedimentChunk.QueryResult result)
		{
			// The chunk update jobs must be done before their data is read on the main thread.
			instance.combinedChunkUpdateJobsHandle.Complete();

			result = new SedimentChunk.QueryResult();

			int chunksQueried = 0;

			// Only the chunk update jobs were completed above; the chunk query jobs scheduled in
			// Update are not waited on here.
			for (int i = 0; i < sedimentChunkCount; i++)
			{
				var chunk = instance.sedimentChunks[i];

				if (!chunk.worldBounds.Intersects(queryWorldAabb))
					continue;

				SedimentChunk.QueryObb queryObb = chunk.ConvertWorldQueryObbToLocal(queryWorldObb);

				chunk.QueryFill(queryObb, out var queryResult);

				result.nodesWithCapacityCount		+= queryResult.nodesWithCapacityCount;
				result.nodesWithFillCount			+= queryResult.nodesWithFillCount;
				// The counts are summed, but the proportion is summed per chunk and averaged
				// below, so every chunk weighs the same whatever its size.
				result.nodesWithAnyFillProportion	+= queryResult.nodesWithAnyFillProportion;

				chunksQueried++;
			}

			// For example, two chunks at 0.5 and 1.0 average to 0.75, even if one holds far more
			// nodes.
			if (chunksQueried > 0)
			{
				result.nodesWithAnyFillProportion /= chunksQueried;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Dictionary.Add throws if this uniqueId is already registered, so each listener needs a
		/// distinct id.
		/// </summary>
		public static void AddChunkQuery(ISedimentChunkAsyncQueryListener sedimentChunkAsyncQuery)
		{
			instance.chunkQueries.Add(sedimentChunkAsyncQuery);
			// The listener is already in chunkQueries before this line runs, so if the Add throws,
			// the list keeps an entry the map lacks.
			instance.chunkQueryIdToListenerMap.Add(sedimentChunkAsyncQuery.uniqueId, sedimentChunkAsyncQuery);
		}
		/// <summary>
		/// Chunk query jobs are completed only when the listener was in the list. The id is removed
		/// from the map in every case, so any results already mapped for it are skipped in
		/// LateUpdate.
		/// </summary>
		public static void RemoveChunkQuery(ISedimentChunkAsyncQueryListener sedimentChunkAsyncQuery)
		{
			if (instance.chunkQueries.Remove(sedimentChunkAsyncQuery))
			{
				instance.combinedQueryChunkJobsHandle.Complete();
			}

			// Runs even if the listener was not in the list; Dictionary.Remove of a missing key
			// just returns false.
			instance.chunkQueryIdToListenerMap.Remove(sedimentChunkAsyncQuery.uniqueId);
		}

		/// <summary>
		/// Casts one ray against every puddle and keeps the nearest hit. A puddle is tested only
		/// when the ray meets its bounds within the input's distance.
		/// </summary>
		public static bool RaycastPuddles(SedimentPuddle.RaycastInput input, out SedimentPuddle.RaycastResult result)
		{
			float bestHitDistance	= float.MaxValue;
			result					= new SedimentPuddle.RaycastResult();
			bool hit				= false;

			Ray ray					= new Ray(input.origin, input.direction);

			for (int i = 0; i < sedimentPuddleCount; i++)
			{
				var puddle = instance.sedimentPuddles[i];

				// The bounds distance only rules puddles out cheaply; the hit distance that counts
				// comes from RaycastSync.
				if (puddle.worldBounds.IntersectRay(ray, out float distance))
				{
					if (distance <= input.distance)
					{
						if (puddle.RaycastSync(input, out var puddleResult))
						{
							// A strict less-than keeps the earlier-registered puddle when two hits
							// are equally near.
							if (puddleResult.hit.distance < bestHitDistance)
							{
								bestHitDistance	= puddleResult.hit.distance;
								result			= puddleResult;

								hit				= true;
							}
						}
					}
				}
			}
			
			return hit;
		}


		/// <summary>
		/// Finds the nearest puddle node among the puddles whose bounds overlap a cube of half-size
		/// queryRange around the position.
		/// </summary>
		public static bool GetClosestPuddleNode(SedimentPuddle.ClosestNodeQueryInput input, out SedimentPuddle.ClosestNodeQueryResult result)
		{
			result					= new SedimentPuddle.ClosestNodeQueryResult();
			// Starting at float.MaxValue makes any puddle's first reported distance win the
			// comparison below.
			result.distance			= float.MaxValue;
			
			// A queryRange of 3 gives a 6 unit cube centred on queryPosition.
			var queryBounds			= new Bounds(input.queryPosition, new float3(input.queryRange * 2));

			bool found				= false;

			for (int i = 0; i < sedimentPuddleCount; i++)
			{
				var puddle = instance.sedimentPuddles[i];

				if (puddle.worldBounds.Intersects(queryBounds))
				{
					if (puddle.GetClosestNodeSync(input, out var puddleResult))
					{
						if (puddleResult.distance < result.distance)
						{
							result	= puddleResult;

							found	= true;
						}
					}
				}
			}
			
			return found;
		}

		/// <summary>
		/// Shape-queries every overlapping puddle synchronously and merges the results into one
		/// node-weighted result. Returns false when no puddle reports a hit.
		/// </summary>
		public static bool QueryPuddles(SedimentPuddle.ShapeQueryInput worldSpaceInput, out SedimentPuddle.ShapeQueryResult result)
		{
			// Waits on the puddle query chain, which includes the puddle update jobs, before any
			// puddle data is read.
			instance.combinedPuddleQueryJobsHandle.Complete();

			result = new SedimentPuddle.ShapeQueryResult();

			// The world AABB is built from the shape's rotation and extents, with unit scale, and
			// is used only for the bounds test below.
			var worldSpaceAabb = Bounding.LocalToWorldBounds(	Matrix4x4.TRS(worldSpaceInput.centre, worldSpaceInput.rotation, Vector3.one),
																new Bounds(Vector3.zero, worldSpaceInput.extents * 2));

			bool anyFound = false;

			//Bounds intersection check
			for (int i = 0; i < sedimentPuddleCount; i++)
			{
				var puddle = instance.sedimentPuddles[i];

				if (puddle.worldBounds.Intersects(worldSpaceAabb))
				{
					if (puddle.ShapeQuerySync(worldSpaceInput, out var puddleResult))
					{
						anyFound = true;

						// Merges the result built so far with this puddle's result, weighting each
						// side by its node count.
						int totalNodes							= result.containedNodes + puddleResult.containedNodes;

						if (totalNodes > 0)
						{
							// For example, 10 nodes at fill 0.2 merged with 30 nodes at fill 0.6
							// gives weights 0.25 and 0.75, so the merged fill is 0.05 + 0.45 = 0.5
							// over 40 nodes.
							float normalisedContribution		= (float) result.containedNodes		/ (float) totalNodes;
							float puddleNormalisedContribution	= (float) puddleResult.containedNodes	/ (float) totalNodes;

							 result = new SedimentPuddle.ShapeQueryResult()
							 {
								containedNodes		= totalNodes,
								frozenNodes			= result.frozenNodes + puddleResult.frozenNodes,
								normalisedFillAmount=	result.normalisedFillAmount	* normalisedContribution +
														puddleResult.normalisedFillAmount * puddleNormalisedContribution,
								normalisedFrozenAmount=	result.normalisedFrozenAmount	* normalisedContribution +
														puddleResult.normalisedFrozenAmount * puddleNormalisedContribution
							 };
						}
					}
				}
			}

			return anyFound;
		}


		/// <summary>
		/// A listener that is already registered is ignored. A different listener with the same
		/// uniqueId still makes Dictionary.Add throw.
		/// </summary>
		public static void AddPuddleQuery(ISedimentPuddleAsyncQueryListener queryListener)
		{
			// List.Contains is a linear scan, so each registration costs time in proportion to the
			// number of puddle queries.
			if (instance.puddleQueries.Contains(queryListener))
				return;

			instance.puddleQueries.Add(queryListener);
			// The map lets LateUpdate find the listener from the id that Update recorded.
			instance.puddleQueryIdToListenerMap.Add(queryListener.uniqueId, queryListener);
		}
		/// <summary>
		/// Finishes the puddle query chain before unregistering, because scheduled jobs may still
		/// be writing this listener's result containers.
		/// </summary>
		public static void RemovePuddleQuery(ISedimentPuddleAsyncQueryListener queryListener)
		{
			if (!instance.puddleQueries.Contains(queryListener))
				return;

			// Only reached when the listener is registered; unknown listeners return above without
			// waiting on any job.
			instance.combinedPuddleQueryJobsHandle.Complete();

			instance.puddleQueryIdToListenerMap.Remove(queryListener.uniqueId);
			instance.puddleQueries.Remove(queryListener);
		}
		#endregion

		#region DEBUG
		#region DEBUG_RENDER
		/// <summary>
		/// Called once per camera per frame, so chunk and puddle visuals are drawn for each
		/// rendering camera.
		/// </summary>
		private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
		{
			RenderChunks(camera);
			RenderPuddles(camera);
		}

		/// <summary>
		/// DebugRender runs before the chunk's visuals, for each chunk in registration order.
		/// </summary>
		private void RenderChunks(Camera camera)
		{
			for (int i = 0; i < sedimentChunks.Count; i++)
			{
				var sedimentChunk = sedimentChunks[i];

				sedimentChunk.DebugRender();

				sedimentChunk.RenderVisuals(camera);
			}
		}

		private void RenderPuddles(Camera camera)
		{
			for (int i = 0; i < sedimentPuddles.Count; i++)
			{
				var sedimentPuddle = sedimentPuddles[i];

				sedimentPuddle.RenderVisuals(camera);
			}
		}
		#endregion
		#region DEBUG_SYSTEM_STATE
		/// <summary>
		/// Returns the live list itself, so adding or removing chunks while a caller enumerates it
		/// will break that enumeration.
		/// </summary>
		public static IEnumerable<SedimentChunk> ReadChunks()
		{
			return instance.sedimentChunks;
		}

		public static IEnumerable<SedimentPuddle> ReadPuddles()
		{
			return instance.sedimentPuddles;
		}

		public struct ChunkDebugInfo
		{
			public bool isShadowCasting;
		}
		/// <summary>
		/// The Select is lazy: shadow-casting flags are read when the result is enumerated, not
		/// when this is called.
		/// </summary>
		public static IEnumerable<ChunkDebugInfo> ChunksDebugInfo()
		{
			// A chunk counts as shadow casting for any mode except Off, including ShadowsOnly.
			return instance.sedimentChunks.Select(chunk => new ChunkDebugInfo() { isShadowCasting = chunk.shadowCastingMode != ShadowCastingMode.Off });
		}

		public struct PuddleDebugInfo
		{
			public bool isShadowCasting;
		}
		public static IEnumerable<PuddleDebugInfo> PuddlesDebugInfo()
		{
			return instance.sedimentPuddles.Select(puddle => new PuddleDebugInfo() { isShadowCasting = puddle.shadowCastingMode != ShadowCastingMode.Off });
		}
		#endregion
		#endregion
	}
}

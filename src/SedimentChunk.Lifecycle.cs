/*
 * Manages a sediment chunk's grid of nodes: its per-frame update, its setup and teardown, and its
 * particle effects. ScheduleUpdateJobs builds one job chain (sculptors, an optional dynamic-state
 * reset, surface hull, light raycasts, the fill update) and then fans out to the collision,
 * self-query, visuals, visual-effects and debug-render jobs. CompleteUpdateJobs must follow in the
 * same frame to finish that chain, advance the dynamic-state double buffer and run each
 * subsystem's completion hook. Dynamic states are double-buffered: the fill job reads the active
 * buffer and writes the other one. Initialize, OnValidate and Reset run the setup and refresh
 * steps in a fixed order.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Random = Unity.Mathematics.Random;

namespace Brivatia
{
    public partial class SedimentChunk : MonoBehaviour, ITransformChangeListener
    {
        /// <summary>
        /// Builds a single dependency chain, stores it in updateJobHandle and returns it. When no
        /// branch schedules anything, the returned handle is default and jobsStarted stays false,
        /// so CompleteUpdateJobs does nothing for that frame.
        /// </summary>
        internal JobHandle ScheduleUpdateJobs()
        {
            // Track time since glows displayed
            elapsedSinceLastGlowUpdate += Time.deltaTime;
            // Cleared every frame. It is set true again only when the fill-update branch below
            // schedules its jobs.
            hasChanged = false;

            // Clear change lists
            fillChanges.Clear();
            // Both lists are appended to through parallel writers by the fill job, so they are
            // emptied first or entries would pile up from earlier frames.
            stateChanges.Clear();

            // Update sculptors
            JobHandle resultHandle = default;
            // CompleteUpdateJobs checks this flag, so each branch that schedules work sets it
            // again.
            jobsStarted = false;
            if (liveSculptors)
            {
                // Passes sculptorHierarchy and the Sculpt and Style modes to FindSculptors, then
                // chains the sculptor jobs onto the empty handle, so they run first.
                FindSculptors(sculptorHierarchy, null, new SedimentChunkSculptor.Mode[] { SedimentChunkSculptor.Mode.Sculpt, SedimentChunkSculptor.Mode.Style });
                resultHandle = ScheduleSculptorJobs(resultHandle);
                jobsStarted = true;
            }

            // Schedule dynamic state refresh if requested
            if (resetRequested)
            {
                // Clearing the request makes the refresh run once per request. hasSomeMelting is
                // cleared here and is set again below only if this frame has melt spotlights.
                resetRequested = false;
                hasSomeMelting = false;
                resultHandle = ScheduleRefreshDynamicStates(resultHandle);
                jobsStarted = true;
            }

            // Melt spotlights come from currentPendingSpotlightList. Freeze spotlights come from
            // the back buffer of freezeSpotlightsDoubleBuffer, which this method swaps and clears
            // at its end. Only melt spotlights set hasSomeMelting.
            var hasThisFrameSpotlights = currentPendingSpotlightList.Length > 0;
            var hasLastFrameSpotlights = freezeSpotlightsDoubleBuffer.backBuffer.Length > 0;
            var hasAnySpotlights = hasThisFrameSpotlights || hasLastFrameSpotlights;
            if (hasThisFrameSpotlights)
            {
                hasSomeMelting = true;
            }

            // The fill update and all downstream jobs run only when a fill can change: an explicit
            // update request, any spotlight, regrowth enabled, or live sculptors. Otherwise
            // hasChanged stays false.
            if (updateRequired || hasAnySpotlights || evalCanRegrow || liveSculptors)
            {
                // Build list of nodes that reside on the surface hull of the sediment chunk
                if (testLightsForObstruction)
                {
                    // The hull list is refilled through a parallel writer each frame, so it is
                    // cleared before the hull job walks every node in batches of 16.
                    surfaceHullNodeIndicesList.Clear();
                    buildSurfaceHullJob.nodeSculptorStates = nodeSculptorStatesDoubleBuffer.activeBuffer;
                    buildSurfaceHullJob.nodeDynamicStates = activeDynamicStateContainer;
                    buildSurfaceHullJob.nodesOnSurfaceHullWriter = surfaceHullNodeIndicesList.AsParallelWriter();
                    buildSurfaceHullJob.gridExtent = gridExtents;
                    resultHandle = buildSurfaceHullJob.Schedule(nodeCount, 16, resultHandle);

                    // Reset raycast commands list readying them for the Scan Visibility update
                    resetRaycastCommandsJob.raycastCommands = raycastCommands;
                    // Resets all maxRaycastCount slots, not just the ones filled this frame, so
                    // unused slots don't keep commands from an earlier frame.
                    resultHandle = resetRaycastCommandsJob.Schedule(maxRaycastCount, 64, resultHandle);

                    // Build raycast commands needed for the Scan Visibility job
                    LayerMask layerMask = overrideLightObstructionLayers.value != 0 ? overrideLightObstructionLayers.value : SedimentSettings.instance.lightObstructionLayers.value;
                    buildRaycastCommandsJob.layerMask = layerMask.value;
                    // The hull list's length is known only after the hull job runs. The job
                    // therefore gets a deferred array and is scheduled on the list itself at the
                    // next step, so it iterates the final length.
                    buildRaycastCommandsJob.surfaceHullNodeIndices = surfaceHullNodeIndicesList.AsDeferredJobArray();
                    buildRaycastCommandsJob.chunkWorldMatrix = transform.localToWorldMatrix;
                    buildRaycastCommandsJob.meltSpotlights = currentPendingSpotlightList;
                    buildRaycastCommandsJob.freezeSpotlights = freezeSpotlightsDoubleBuffer.backBuffer;
                    buildRaycastCommandsJob.staticStates = nodeStaticStates;
                    buildRaycastCommandsJob.raycastCommands = raycastCommands;
                    resultHandle = buildRaycastCommandsJob.Schedule(surfaceHullNodeIndicesList, 8, resultHandle);

                    // Raycasts run after the commands are built, one command per job minimum.
                    // raycastResults is then read by the fill job below.
                    resultHandle = RaycastCommand.ScheduleBatch(raycastCommands, raycastResults, 1, resultHandle);
                }

                // Melt step per frame: rate × multiplier × deltaTime ÷ edgeLength. Example: rate
                // 1, multiplier 1, deltaTime 0.02 and edgeLength 0.5 give 0.04.
                updateFillAmountsJob.fillDelta = SedimentSettings.instance.sedimentMeltRate * meltRateMultiplier * Time.deltaTime / edgeLength;
                updateFillAmountsJob.gridExtent = gridExtents;
                updateFillAmountsJob.edgeLength = edgeLength;
                // Glow and regrow-glow ratios are scaled by their maximum distances; the fracture
                // ratio is not. Example: elapsed 0.5, glow cooldown 2 and maxMeltGlowDistance 8
                // give 2.
                updateFillAmountsJob.glowCooldownElapsed = GlowCooldownElapsed(elapsedSinceLastGlowUpdate);
                updateFillAmountsJob.fractureCooldownElapsed = FractureCooldownElapsed(elapsedSinceLastGlowUpdate);
                updateFillAmountsJob.regrowGlowCooldownElapsed = RegrowGlowCooldownElapsed(elapsedSinceLastGlowUpdate);
                // All three minimums use the same world distance of -4, converted to grid units
                // with edgeLength.
                updateFillAmountsJob.meltGlowMin = WorldDistanceToGridDistance(-4f, edgeLength);
                updateFillAmountsJob.meltFractureMin = WorldDistanceToGridDistance(-4f, edgeLength);
                updateFillAmountsJob.regrowGlowMin = WorldDistanceToGridDistance(-4f, edgeLength);
                updateFillAmountsJob.raycastResults = raycastResults;
                updateFillAmountsJob.meltSpotlights = currentPendingSpotlightList;
                updateFillAmountsJob.freezeSpotlights = freezeSpotlightsDoubleBuffer.backBuffer;
                updateFillAmountsJob.nodeStaticStates = nodeStaticStates;
                updateFillAmountsJob.nodeSculptorStates = nodeSculptorStatesDoubleBuffer.activeBuffer;
                // The job reads last frame's states from the active buffer and writes into the
                // other buffer. CompleteUpdateJobs then advances the index, so what was written
                // becomes active next frame.
                updateFillAmountsJob.prevDynamicStates = activeDynamicStateContainer;
                updateFillAmountsJob.nodeDynamicStates = volatileDynamicStateContainer;
                updateFillAmountsJob.fillChanges = fillChanges.AsParallelWriter();
                updateFillAmountsJob.canRefill = evalCanRegrow;
                updateFillAmountsJob.unmeltable = unmeltable;
                updateFillAmountsJob.stateChanges = stateChanges.AsParallelWriter();
                // Same formula as fillDelta, using the regrow rate and multiplier instead.
                updateFillAmountsJob.refillDelta = SedimentSettings.instance.sedimentRegrowRate * regrowRateMultiplier * Time.deltaTime / edgeLength;
                updateFillAmountsJob.deltaTime = Time.deltaTime;
                updateFillAmountsJob.preventRefillTime = preventRegrowTime;
                updateFillAmountsJob.allowRefillFromEmpty = allowRefillFromEmpty;

                // Advances modulo the buffer length; with two slots it toggles 0↔1.
                // CompleteUpdateJobs clears slot (index+1)%Length, which for two slots is the slot
                // that was current before this increment.
                pendingSpotlightsListIndex = (pendingSpotlightsListIndex + 1) % pendingSpotlightsListDoubleBuffer.Length;
                resultHandle = updateFillAmountsJob.Schedule(nodeCount, 16, resultHandle);

                // All five subsystems depend only on the fill update, not on each other, so they
                // can run in parallel. They are merged in two CombineDependencies calls of three
                // handles each.
                var collisionHandle = ScheduleCollisionJobs(resultHandle);
                var selfQueryHandle = ScheduleSelfQueryJobs(resultHandle);
                var visualsUpdateHandle = ScheduleVisualsUpdateJobs(resultHandle);
                var visualEffectsHandle = ScheduleVisualEffectsJobs(resultHandle);
                var debugRendererUpdateHandle = ScheduleDebugRendererUpdateJobs(resultHandle);
                resultHandle = JobHandle.CombineDependencies(collisionHandle, visualsUpdateHandle, debugRendererUpdateHandle);
                resultHandle = JobHandle.CombineDependencies(resultHandle, selfQueryHandle, visualEffectsHandle);

                updateJobHandle = resultHandle;
                if (hasAnySpotlights || evalCanRegrow)
                {
                    // The glow timer restarts only on frames with spotlights or regrowth. Glow
                    // cooldown ratios therefore measure time since the last such frame.
                    elapsedSinceLastGlowUpdate = 0;
                }
                jobsStarted = true;
                hasChanged = true;
            }

            updateJobHandle = resultHandle;

            // Swap spotlight buffers
            freezeSpotlightsDoubleBuffer.SwapBuffers();
            freezeSpotlightsDoubleBuffer.backBuffer.Clear();

            // Immediately disable updates if they're granular to improve performance
            updateRequired = false;

            return updateJobHandle;
        }

        /// <summary>
        /// Must run after ScheduleUpdateJobs. It waits for the chain, flips the dynamic-state index
        /// and then lets each subsystem read its job results. It does nothing if no job was
        /// started.
        /// </summary>
        internal void CompleteUpdateJobs()
        {
            if (jobsStarted)
            {
                updateJobHandle.Complete();

                // Increment double buffer
                activeDynamicStateIndex = (activeDynamicStateIndex + 1) % nodeDynamicStatesDoubleBuffer.Length;

                // Complete sculptor and update jobs
                OnSculptorJobsCompleted();
                OnCollisionJobsCompleted();
                OnSelfQueryJobsCompleted();
                OnVisualsUpdateJobsCompleted();
                OnVisualEffectsJobsCompleted();
                OnDebugRendererUpdateJobsCompleted();

                // Clear the buffer used last frame
                pendingSpotlightsListDoubleBuffer[(pendingSpotlightsListIndex + 1) % pendingSpotlightsListDoubleBuffer.Length].Clear();

                // Notify of fill change events
                if (fillChangesList.Length > 0 && fillChanged != null)
                {
                    fillChanged(this);
                }
            }

            // Reset so a second call in the same frame does not repeat the completion work.
            jobsStarted = false;
        }

        /// <summary>
        /// Runs a full update synchronously: refresh, then schedule and complete at once, then
        /// apply visuals and the fill texture. It does not advance the dynamic-state index or run
        /// the other completion hooks that CompleteUpdateJobs runs.
        /// </summary>
        void UpdateDynamicStateAndVisualsSync()
        {
            RuntimeRefreshDynamicStates();
            ScheduleUpdateJobs().Complete();
            OnVisualsUpdateJobsCompleted();
            UpdateFillDataTexture();
            hasChanged = false;
        }

        #region Visual Effects

        /// <summary>
        /// Makes one hidden, unsaved copy that survives scene loads and is parented under the
        /// EnvironmentalSedimentSystem instance. A missing prefab yields null.
        /// </summary>
        static ParticleSystem InstantiateParticlesAndParentToEnvSedSystem(ParticleSystem particleSystem)
        {
            if (particleSystem)
            {
                var instance = Instantiate(particleSystem);
                DontDestroyOnLoad(instance.gameObject);
                instance.hideFlags = HideFlags.HideAndDontSave;
                instance.transform.SetParent(EnvironmentalSedimentSystem.instance.transform);
                return instance;
            }

            return null;
        }

        /// <summary>
        /// Scales by node volume relative to a 0.125 reference volume. Example: edgeLength 0.5
        /// gives volume 0.125, a ratio of 1, and with a volume per particle of 0.5 gives 2
        /// particles per node.
        /// </summary>
        float meltParticlesPerNode
        {
            get
            {
                const float referenceNodeVolume = 0.125f;
                return nodeVolume / referenceNodeVolume / SedimentSettings.instance.sedimentChunkVolumePerParticle;
            }
        }

        float freezeParticlesPerNode => freezeParticleDensity * nodeVolume * SedimentSettings.instance.sedimentChunkFreezeParticleDensityScalar;
        /// <summary>
        /// Instruction-list capacities: node count times particles per node, rounded up. Example:
        /// 1000 nodes at 0.25 give 250 melt slots and 251 freeze slots, because of the extra slot.
        /// </summary>
        int meltParticleInstructionCount => (int)math.ceil(nodeCount * meltParticlesPerNode);
        int freezeParticleInstructionCount => (int)math.ceil(nodeCount * freezeParticlesPerNode) + 1;

        /// <summary>
        /// Clamps each randomisation axis to [0,1]. The fill trackers are reallocated only when
        /// their length no longer matches nodeCount, which drops their values. The instruction
        /// lists are rebuilt only if they already exist, so nothing is allocated here before
        /// SetupVisualEffects.
        /// </summary>
        void ValidateVisualEffects()
        {
            emitPositionRandomisationAmount = math.clamp(emitPositionRandomisationAmount, float3.zero, new float3(1));

            if (meltParticleFillTrackers.IsCreated && meltParticleFillTrackers.Length != nodeCount)
            {
                meltParticleFillTrackers.Dispose();
                meltParticleFillTrackers = new NativeArray<float>(nodeCount, Allocator.Persistent);
            }

            if (emitMeltParticleInstructions.IsCreated)
            {
                emitMeltParticleInstructions.Dispose();
                emitMeltParticleInstructions = new NativeList<EmitParticleInstruction>(meltParticleInstructionCount, Allocator.Persistent);
            }

            if (emitFreezeParticleInstructions.IsCreated)
            {
                emitFreezeParticleInstructions.Dispose();
                emitFreezeParticleInstructions = new NativeList<ParticleSystem.EmitParams>(freezeParticleInstructionCount, Allocator.Persistent);
            }
        }

        /// <summary>
        /// A particle system already in a valid, loaded scene is used directly. Anything else is
        /// instantiated under parentTransform at the local origin, with no rotation, and marked not
        /// to be saved.
        /// </summary>
        static ParticleSystem InstantiateIfPrefab(ParticleSystem particles, Transform parentTransform)
        {
            // Particles already living in a loaded scene are used as they are
            var scene = particles.gameObject.scene;
            if (scene.IsValid() && scene.isLoaded)
            {
                return particles;
            }

            var instance = Instantiate(particles, parentTransform, false);
            instance.gameObject.hideFlags = HideFlags.DontSave;
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            return instance;
        }

        /// <summary>
        /// Particle systems are created only in play mode. The override systems come from
        /// InstantiateIfPrefab. The default systems are created once while their fields are null
        /// and then reused. The native containers are reallocated in both modes, after disposing
        /// any existing ones.
        /// </summary>
        void SetupVisualEffects()
        {
            if (Application.IsPlaying(gameObject))
            {
                if (overrideMeltParticles)
                {
                    instantiatedMeltParticles = InstantiateIfPrefab(overrideMeltParticles, transform);
                }
                else
                {
                    if (instantiatedDefaultMeltParticles == null)
                    {
                        instantiatedDefaultMeltParticles = InstantiateParticlesAndParentToEnvSedSystem(SedimentSettings.instance.sedimentChunkMeltParticles);
                    }
                    instantiatedMeltParticles = instantiatedDefaultMeltParticles;
                }

                if (overrideFreezeParticles)
                {
                    instantiatedFreezeParticles = InstantiateIfPrefab(overrideFreezeParticles, transform);
                }
                else
                {
                    if (instantiatedDefaultFreezeParticles == null)
                    {
                        instantiatedDefaultFreezeParticles = InstantiateParticlesAndParentToEnvSedSystem(SedimentSettings.instance.sedimentChunkFreezeParticles);
                    }
                    instantiatedFreezeParticles = instantiatedDefaultFreezeParticles;
                }
            }

            // Seeding from the instance ID gives each chunk its own repeatable emit-position
            // sequence.
            emitPositionRandomiser = Random.CreateFromIndex((uint)GetInstanceID());

            if (meltParticleFillTrackers.IsCreated)
            {
                meltParticleFillTrackers.Dispose();
            }
            meltParticleFillTrackers = new NativeArray<float>(nodeCount, Allocator.Persistent);

            if (emitMeltParticleInstructions.IsCreated)
            {
                emitMeltParticleInstructions.Dispose();
            }
            emitMeltParticleInstructions = new NativeList<EmitParticleInstruction>(meltParticleInstructionCount, Allocator.Persistent);

            if (emitFreezeParticleInstructions.IsCreated)
            {
                emitFreezeParticleInstructions.Dispose();
            }
            emitFreezeParticleInstructions = new NativeList<ParticleSystem.EmitParams>(freezeParticleInstructionCount, Allocator.Persistent);
        }

        /// <summary>
        /// Disposes only the native containers; the particle system instances are left in place.
        /// </summary>
        void TearDownVisualEffects()
        {
            if (emitFreezeParticleInstructions.IsCreated)
            {
                emitFreezeParticleInstructions.Dispose();
            }

            if (emitMeltParticleInstructions.IsCreated)
            {
                emitMeltParticleInstructions.Dispose();
            }

            if (meltParticleFillTrackers.IsCreated)
            {
                meltParticleFillTrackers.Dispose();
            }
        }

        /// <summary>
        /// The melt job is chained after the dependency. The freeze job is scheduled on the
        /// original dependency instead, so the two can run in parallel before being combined. The
        /// melt job runs only if meltParticlesToEmit is positive.
        /// </summary>
        JobHandle ScheduleVisualEffectsJobs(JobHandle dependency)
        {
            var resultHandle = dependency;

            if (instantiatedMeltParticles && meltParticlesToEmit > 0)
            {
                updateMeltParticleEmitCooldownsJob.chunkFillChanges = fillChangesList.AsDeferredJobArray();
                updateMeltParticleEmitCooldownsJob.meltParticlesPerNode = meltParticlesPerNode;
                // A fresh seed is drawn from the main-thread randomiser each frame, so job-side
                // randomness changes from frame to frame.
                updateMeltParticleEmitCooldownsJob.seed = emitPositionRandomiser.NextFloat();
                updateMeltParticleEmitCooldownsJob.minFillForEmittingMeltParticles = minFillForEmittingMeltParticles;
                updateMeltParticleEmitCooldownsJob.meltParticleFillTrackers = meltParticleFillTrackers;
                updateMeltParticleEmitCooldownsJob.emitParticleInstructionsWriter = emitMeltParticleInstructions.AsParallelWriter();
                resultHandle = updateMeltParticleEmitCooldownsJob.Schedule(fillChangesList, 8, resultHandle);
            }

            if (instantiatedFreezeParticles)
            {
                updateFreezeParticlesEmissionJob.nodeStaticStates = nodeStaticStates;
                updateFreezeParticlesEmissionJob.nodeStateChanges = stateChangesList.AsDeferredJobArray();
                updateFreezeParticlesEmissionJob.emitParamsWriter = emitFreezeParticleInstructions.AsParallelWriter();
                // For world-space systems the job is given localToWorldMatrix to place particles
                // in world coordinates.
                updateFreezeParticlesEmissionJob.isWorldSpace = instantiatedFreezeParticles.main.simulationSpace == ParticleSystemSimulationSpace.World;
                updateFreezeParticlesEmissionJob.localToWorldMatrix = transform.localToWorldMatrix;
                updateFreezeParticlesEmissionJob.particlesPerNode = freezeParticlesPerNode;
                updateFreezeParticlesEmissionJob.halfEdgeLength3 = new float3(edgeLength * 0.5f);
                updateFreezeParticlesEmissionJob.frameCount = Time.frameCount;
                updateFreezeParticlesEmissionJob.seed = emitPositionRandomiser.NextFloat();
                var freezeHandle = updateFreezeParticlesEmissionJob.Schedule(stateChangesList, 8, dependency);
                resultHandle = JobHandle.CombineDependencies(freezeHandle, resultHandle);
            }

            return resultHandle;
        }

        /// <summary>
        /// Emits particles on the main thread from the instructions the jobs produced, then clears
        /// each list so the next frame's jobs start empty.
        /// </summary>
        void OnVisualEffectsJobsCompleted()
        {
            if (instantiatedMeltParticles && emitMeltParticleInstructions.IsCreated && meltParticlesToEmit > 0)
            {
                for (int i = 0; i < emitMeltParticleInstructions.Length; i++)
                {
                    var instruction = emitMeltParticleInstructions[i];
                    // The fill is checked again here, so instructions below the threshold emit
                    // nothing.
                    if (instruction.currentFill >= minFillForEmittingMeltParticles)
                    {
                        var staticState = nodeStaticStates[instruction.nodeIndex];
                        // NextFloat3(2) lies in [0,2), so after subtracting 1 each axis lies in
                        // [-1,1). Example: edgeLength 1, randomisation 0.5 and a random value of 1
                        // shift that axis by 0.25.
                        var randomOffset = emitPositionRandomiser.NextFloat3(new float3(2f)) - new float3(1);
                        var halfEdgeLength3 = new float3(edgeLength * 0.5f);
                        var emitPosition = (float3)staticState.localPosition + halfEdgeLength3 * randomOffset * emitPositionRandomisationAmount;

                        var main = instantiatedMeltParticles.main;
                        if (main.simulationSpace == ParticleSystemSimulationSpace.World)
                        {
                            emitPosition = transform.TransformPoint(emitPosition);
                        }

                        var emitParams = new ParticleSystem.EmitParams
                        {
                            position = emitPosition,
                            applyShapeToPosition = true,
                            startSize = uniformMeshScale * instantiatedMeltParticles.main.startSize.constant
                        };
                        instantiatedMeltParticles.Emit(emitParams, meltParticlesToEmit);
                    }
                }
                emitMeltParticleInstructions.Clear();
            }

            if (instantiatedFreezeParticles)
            {
                for (int i = 0; i < emitFreezeParticleInstructions.Length; i++)
                {
                    // The freeze emit parameters are fully built by the job; each instruction
                    // emits one particle.
                    instantiatedFreezeParticles.Emit(emitFreezeParticleInstructions[i], 1);
                }
                emitFreezeParticleInstructions.Clear();
            }
        }

        #endregion

        #region Native Containers

        /// <summary>
        /// OnValidate keeps each extent at 2 or more, so a chunk has at least 8 nodes.
        /// </summary>
        public int nodeCount => gridExtents.x * gridExtents.y * gridExtents.z;
        public float nodeVolume => edgeLength * edgeLength * edgeLength;
        public NativeArray<NodeStaticState> nodeStaticStateContainer => nodeStaticStates;
        public NativeArray<NodeSculptorState> nodeSculptorStateContainer => nodeSculptorStatesDoubleBuffer.activeBuffer;
        /// <summary>
        /// The active slot is the index modulo the buffer length and the volatile slot is the next
        /// one. With two slots they always differ.
        /// </summary>
        public NativeArray<NodeDynamicState> activeDynamicStateContainer => nodeDynamicStatesDoubleBuffer[activeDynamicStateIndex % nodeDynamicStatesDoubleBuffer.Length];
        NativeArray<NodeDynamicState> volatileDynamicStateContainer => nodeDynamicStatesDoubleBuffer[(activeDynamicStateIndex + 1) % nodeDynamicStatesDoubleBuffer.Length];

		#endregion

        public Bounds localBounds { get; private set; }
        public Bounds worldBounds { get; private set; }
        public bool initialized { get; private set; }

        float glowCooldownTime => enableGlowCooldownTimeOverride ? overrideGlowCooldownTime : SedimentSettings.instance.sedimentChunkGlowCooldownTime;
        float fractureCooldownTime => enableFractureCooldownTimeOverride ? overrideFractureCooldownTime : SedimentSettings.instance.sedimentChunkFractureCooldownTime;
        float regrowGlowCooldownTime => enableRegrowGlowCooldownTimeOverride ? overrideRegrowGlowCooldownTime : SedimentSettings.instance.sedimentChunkRegrowGlowCooldownTime;
        /// <summary>
        /// Compares elapsed time with the longest of the three cooldowns, floored at epsilon.
        /// Example: cooldowns of 1, 2 and 0.5 with 2.5 seconds elapsed give 1.25, which counts as
        /// faded.
        /// </summary>
        bool glowsHaveFadedOut => elapsedSinceLastGlowUpdate / math.max(glowCooldownTime, math.max(fractureCooldownTime, math.max(regrowGlowCooldownTime, math.EPSILON))) > 1;

        float GlowCooldownElapsed(float elapsed) => (elapsed / math.max(glowCooldownTime, math.EPSILON)) * maxMeltGlowDistance;
        float FractureCooldownElapsed(float elapsed) => (elapsed / math.max(fractureCooldownTime, math.EPSILON));
        float RegrowGlowCooldownElapsed(float elapsed) => (elapsed / math.max(regrowGlowCooldownTime, math.EPSILON)) * maxRegrowGlowDistance;

        public event System.Action chunkInitialized;

        public event System.Action chunkRemoved;

        #region Native Containers

        /// <summary>
        /// A job writes four raw pointers. Slot 0 is used for static states and slots 1 onward for
        /// the dynamic buffers (i+1). Each pointer is wrapped as a persistent NativeArray only when
        /// that container is not already created. The pointer array itself is TempJob memory,
        /// released by the using statement.
        /// </summary>
        unsafe void SetupNativeContainers()
        {
            using var nodeNativeContainersIntPtrs = new NativeArray<System.IntPtr>(4, Allocator.TempJob);
            var setupJob = new SetupNativeContainersJob()
            {
                nodeCount = nodeCount,
                nodeNativeContainersIntPtrs = nodeNativeContainersIntPtrs
            };

            JobHandle resultHandle = default;
            resultHandle = setupJob.Schedule(resultHandle);
            resultHandle.Complete();

            if (!nodeStaticStates.IsCreated)
            {
                nodeStaticStates = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<NodeStaticState>(nodeNativeContainersIntPtrs[0].ToPointer(),
                    nodeCount, Allocator.Persistent);
            }

            if (nodeSculptorStatesDoubleBuffer == null)
            {
                // Allocated zeroed, and only when the field is null; TearDownNativeContainers
                // nulls it so that it is rebuilt.
                nodeSculptorStatesDoubleBuffer = new NativeArrayDoubleBuffer<NodeSculptorState>(nodeCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            }

            if (surfaceHullNodeIndicesList.IsCreated)
            {
                surfaceHullNodeIndicesList.Dispose();
            }
            // Recreated every time with capacity nodeCount, since every node could be on the hull.
            surfaceHullNodeIndicesList = new NativeList<int>(nodeCount, Allocator.Persistent);

            if (nodeDynamicStatesDoubleBuffer != null)
            {
                for (int i = 0; i < nodeDynamicStatesDoubleBuffer.Length; i++)
                {
                    if (!nodeDynamicStatesDoubleBuffer[i].IsCreated)
                    {
                        var nodeDynamicStates = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<NodeDynamicState>(nodeNativeContainersIntPtrs[i + 1].ToPointer(),
                            nodeCount, Allocator.Persistent);
                        nodeDynamicStatesDoubleBuffer[i] = nodeDynamicStates;
                    }
                }
            }
        }

        /// <summary>
        /// Releases the node containers. The sculptor double buffer is also nulled, while the
        /// dynamic-state buffer object is kept and only its slots are disposed.
        /// </summary>
        void TearDownNativeContainers()
        {
            if (nodeStaticStates.IsCreated)
            {
                nodeStaticStates.Dispose();
            }

            if (nodeSculptorStatesDoubleBuffer != null)
            {
                nodeSculptorStatesDoubleBuffer.Dispose();
                nodeSculptorStatesDoubleBuffer = null;
            }

            if (surfaceHullNodeIndicesList.IsCreated)
            {
                surfaceHullNodeIndicesList.Dispose();
            }

            if (nodeDynamicStatesDoubleBuffer != null)
            {
                for (int i = 0; i < nodeDynamicStatesDoubleBuffer.Length; i++)
                {
                    if (nodeDynamicStatesDoubleBuffer[i].IsCreated)
                    {
                        nodeDynamicStatesDoubleBuffer[i].Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Fills every static state synchronously from the grid, seed, scale randomisation and
        /// initial styles, but only if the container exists. ResetSculptors always runs.
        /// </summary>
        void RefreshStaticStates()
        {
            if (nodeStaticStates.IsCreated)
            {
                refreshStaticStatesJob.nodeStaticStates = nodeStaticStates;
                refreshStaticStatesJob.gridExtent = gridExtents;
                refreshStaticStatesJob.randomSeed = scaleRandomisationSeed;
                refreshStaticStatesJob.scaleRandomisation = scaleRandomisation;
                refreshStaticStatesJob.edgeLength = edgeLength;
                refreshStaticStatesJob.startFilled = startFilled;
                refreshStaticStatesJob.initialSpinStyle = initialSpinStyle;
                refreshStaticStatesJob.initialScaleStyle = initialScaleStyle;
                refreshStaticStatesJob.initialShrinkStyle = initialShrinkStyle;
                refreshStaticStatesJob.Schedule(nodeCount, 16).Complete();
            }

            ResetSculptors();
        }

        void RefreshDynamicStates()
        {
            JobHandle resultHandle = default;
            resultHandle = ScheduleRefreshDynamicStates(resultHandle);
            resultHandle.Complete();
        }

        /// <summary>
        /// Runs only when exactly two dynamic buffers exist and both are created. Otherwise the
        /// dependency is returned unchanged. The job writes both buffers from the selected
        /// snapshot, so the active and volatile states start out consistent.
        /// </summary>
        JobHandle ScheduleRefreshDynamicStates(JobHandle dependency = default)
        {
            if (nodeDynamicStatesDoubleBuffer != null && nodeDynamicStatesDoubleBuffer.Length == 2 &&
                nodeDynamicStatesDoubleBuffer[0].IsCreated &&
                nodeDynamicStatesDoubleBuffer[1].IsCreated)
            {
                var snapshot = selectedSnapshot;

                refreshDynamicStatesJob.nodeStaticStates = nodeStaticStates;
                refreshDynamicStatesJob.snapshotSculptorHierarchy = currentSnapshotSculptors;
                refreshDynamicStatesJob.fullyMelted = snapshot.fullyMelted;
                refreshDynamicStatesJob.nodeDynamicStatesA = nodeDynamicStatesDoubleBuffer[0];
                refreshDynamicStatesJob.nodeDynamicStatesB = nodeDynamicStatesDoubleBuffer[1];

                return refreshDynamicStatesJob.Schedule(nodeCount, 16, dependency);
            }

            return dependency;
        }

        /// <summary>
        /// Local bounds run from the origin to extents × edgeLength. Example: extents (4,2,3) with
        /// edge 0.5 give (2,1,1.5). World bounds pass through the transform and are then expanded
        /// with half an edge length.
        /// </summary>
        void RefreshBounds()
        {
            var worldSize = (float3)gridExtents * edgeLength;
            var newLocalBounds = new Bounds();
            newLocalBounds.SetMinMax(float3.zero, worldSize);
            localBounds = newLocalBounds;

            var newWorldBounds = Bounding.LocalToWorldBounds(transform.localToWorldMatrix, localBounds);
            newWorldBounds.Expand(edgeLength * 0.5f);
            worldBounds = newWorldBounds;
        }

        /// <summary>
        /// Tears down and rebuilds every container, then refreshes in dependency order. Collision
        /// is rebuilt last, with false passed to both calls.
        /// </summary>
        void Reset()
        {
            TearDownNativeContainers();
            SetupNativeContainers();
            RefreshBounds();
            RefreshStaticStates();
            RefreshDynamicStates();
            RefreshDebugRender();
            RefreshVisuals();
            TearDownCollision(false);
            SetupCollision(false);
        }

        #endregion

        public void DoValidate()
        {
            OnValidate();
        }

        /// <summary>
        /// Clamps extents to at least 2 and scale randomisation to at least 1 per axis. A
        /// node-count change is detected only when static states already exist, so it is never
        /// reported before initialisation.
        /// </summary>
        public void OnValidate()
        {
            // Sanitise fields
            gridExtents = math.max(gridExtents, new int3(2));
            scaleRandomisation = math.max(scaleRandomisation, new float3(1));

            // Validate native containers
            var nodeCountChange = nodeStaticStates.IsCreated && !(nodeStaticStates.Length == nodeCount);
            if (nodeCountChange)
            {
                TearDownNativeContainers();
                SetupNativeContainers();
            }
            ResizeDebugRender();
            ResizeUpdateNativeContainers();

            // Collision requires tear down and re-setup when the node count changes, as the container submits triangles per node.
            // It also re - sets up when octree depth changes, as the cost is only affected by this.
            if (nodeCountChange || octreeDepth != collisionOctree.depth)
            {
                if (isCollisionSetUp)
                {
                    TearDownCollision(true);
                    SetupCollision(true);
                }
            }

            // Refresh chunk state
            RefreshBounds();
            RefreshStaticStates();
            // Runs before RefreshDynamicStates, whose job reads selectedSnapshot and
            // currentSnapshotSculptors.
            RefreshSnapshot();
            RefreshDynamicStates();
            RefreshDebugRender();
            RefreshVisuals();
            ValidateCollision();
            RefreshCollision();
            ValidateSelfQuery();
            ValidateVisualEffects();

            // Notify callbacks
            if (nodeCountChange)
            {
                // Raised only after every refresh above has run, so listeners see the resized
                // containers.
                nodeCountChanged?.Invoke();
            }
        }

        public event System.Action nodeCountChanged;

        /// <summary>
        /// Play mode defers Initialize to a coroutine; edit mode initialises at once.
        /// chunkInitialized is raised only on the deferred path.
        /// </summary>
        void OnEnable()
        {
            if (Application.isPlaying)
            {
                StartCoroutine(EnableDelayed());
            }
            else
            {
                Initialize();
            }
        }

        IEnumerator EnableDelayed()
        {
            // Wait a frame to allow any dependent components to be enabled (i.e. collider with material)
            yield return new WaitForEndOfFrame();
            // Waits for the end of two frames, then initialises and raises chunkInitialized.
            yield return new WaitForEndOfFrame();
            Initialize();
            chunkInitialized?.Invoke();
            yield return null;
        }

        void Initialize()
        {
            // Set the elapsed time to be greater than all glow cooldowns on startup, ensuring glows aren't shown initially.
            elapsedSinceLastGlowUpdate = math.max(glowCooldownTime, math.max(fractureCooldownTime, math.max(regrowGlowCooldownTime, math.EPSILON))) * 2;

            // All Setup calls finish before any Refresh call, so every refresh finds its
            // containers allocated.
            SetupNativeContainers();
            SetupSnapshot();
            SetupUpdateNativeContainers();
            SetupSculptorContainers();
            SetupDebugRender();
            SetupVisuals();
            SetupCollision(false);
            SetupSelfQuery();
            SetupVisualEffects();

            RefreshBounds();
            RefreshStaticStates();
            RefreshSnapshot();
            RefreshDynamicStates();
            RefreshDebugRender();
            RefreshVisuals();
            RefreshCollision();

            if (Application.IsPlaying(gameObject))
            {
                // In play mode the chunk is registered with the system and one update is
                // requested. Edit mode instead turns on debug rendering and visuals.
                EnvironmentalSedimentSystem.AddChunk(this);
                updateRequired = true;
            }
            else
            {
                // Auto-enable visuals in edit mode so they can be observed without requiring exiting playmode, since they're necessary for verifying creation of the chunk.
                EnableDebugRender();
                EnableVisuals();
            }

            // Set last, so it is true only after every setup and refresh step has run.
            initialized = true;
        }
    }
}

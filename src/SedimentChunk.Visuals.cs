/*
 * Renders a sediment chunk as GPU-instanced meshes and passes the chunk's melt data to other
 * renderers that follow it. Burst jobs write the fill and style data into CPU-side textures.
 * OnVisualsUpdateJobsCompleted uploads them and sets flags. Then, for each camera, RenderVisuals
 * runs a fill-processing kernel and two compute shaders. These sort instances into three append
 * buffers (simple, static, melted), copy their counts into indirect argument buffers and issue one
 * indirect draw per level. SetupVisuals must run before any of this: it builds textures, mesh
 * buffers, instance buffers and property bindings, and sets rendererReady last. TearDownVisuals
 * clears that flag first and frees everything.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;
using System.Linq;
using Debug = UnityEngine.Debug;

namespace Brivatia
{
    public partial class SedimentChunk : MonoBehaviour, ITransformChangeListener
    {
        // value of the sdf to generate at each point of contact
        const float SDF_DISTANCE_SCALE = 8f;
        /// <summary>
        /// Sent under the same property name to both compute shaders and to the material, so all
        /// three read one fracture distance.
        /// </summary>
        const float MAX_MELT_FRACTURE_DISTANCE = 1f;

        /// <summary>
        /// Called once per camera from RenderVisuals, just before ComputeInstanceData. The time
        /// since the last call builds up in elapsedSinceLastPropagate. When the fill texture is not
        /// Idle, kernel 1 runs with negative offsets for the glow (y) and fracture or regrow-glow
        /// (z) channels. The source is adjusted by the time since the last glow update, and the
        /// last result by the time since the last dispatch.
        /// </summary>
        private void UpdateFillDataTexture()
        {
            UpdateFillDataTextureState();
            
            float time = Time.time;
            // Time.time does not change within a frame, so a second camera in the same frame adds
            // 0 here.
            elapsedSinceLastPropagate += time - lastPropagateTime;
            lastPropagateTime = time;

            if (fillDataTextureState != FillDataTextureState.Idle)
            {
                var adjustSource = new Vector4(
                    0,
                    GlowCooldownElapsed(elapsedSinceLastGlowUpdate) * -1,
                    FractureCooldownElapsed(elapsedSinceLastGlowUpdate) * -1,
                    0);
                var adjustLastResult = new Vector4(
                    0,
                    GlowCooldownElapsed(elapsedSinceLastPropagate) * -1,
                    FractureCooldownElapsed(elapsedSinceLastPropagate) * -1,
                    0);
                // For chunks that can regrow, or that cannot melt, the z offset uses the
                // regrow-glow cooldown instead of the fracture cooldown.
                if (evalCanRegrow || unmeltable)
                {
                    adjustSource.z = RegrowGlowCooldownElapsed(elapsedSinceLastGlowUpdate) * -1;
                    adjustLastResult.z = RegrowGlowCooldownElapsed(elapsedSinceLastPropagate) * -1;
                }
                
                processFillDataTextureCompute.SetVector(prop_AdjustSource, adjustSource);
                processFillDataTextureCompute.SetVector(prop_AdjustLastResult, adjustLastResult);
                // Cleared once the offsets are set, so the next dispatch subtracts only time that
                // passed after this one. The ComputeInstanceData call that follows in the same
                // frame then sees zero elapsed time.
                elapsedSinceLastPropagate = 0;
                
                // Kernel 1, with thread group counts worked out elsewhere for the texture size.
                processFillDataTextureCompute.Dispatch(1,
                    processFillDataTextureComputeThreadGroups.x,
                    processFillDataTextureComputeThreadGroups.y,
                    processFillDataTextureComputeThreadGroups.z);
            }
        }

        #region Compute Pipeline

        /// <summary>
        /// Allocates per-instance and per-fragment GPU storage, sized from instanceCount and
        /// fragmentCount, so those two must be set first. Each append index buffer can hold
        /// instanceCount entries because every instance could fall into a single level. Each
        /// fragment matrix takes 4×4 floats, which is 64 bytes.
        /// </summary>
        private void SetupInstanceData()
        {
            using var _ = s_SetupInstanceDataPerfMarker.Auto();
            instanceDataBuffer =
                new ComputeBuffer(instanceCount, SedimentChunkInstanceData.SIZE);
            // Append buffers: kernel 0 of transformsCompute pushes instance indices into these,
            // and their hidden counters give the number of instances to draw at each level.
            simpleInstanceDataIndexBuffer =
                new ComputeBuffer(instanceCount, sizeof(uint), ComputeBufferType.Append);
            staticInstanceDataIndexBuffer =
                new ComputeBuffer(instanceCount, sizeof(uint), ComputeBufferType.Append);
            meltedInstanceDataIndexBuffer =
                new ComputeBuffer(instanceCount, sizeof(uint), ComputeBufferType.Append);
            fragmentTransformsBuffer =
                new ComputeBuffer(fragmentCount, 4 * 4 * sizeof(float));
            fragmentTransformsBeforeSmoothingBuffer =
                new ComputeBuffer(fragmentCount, 4 * 4 * sizeof(float));

            // The compute shaders come from shared pools and are handed back in
            // DisposeInstanceData rather than destroyed.
            transformsCompute = GetSedimentChunkTransformsComputeShaderFromPool();
            transformsCompute.name = $"{gameObject.name}.transformsCompute";

            fragmentTransformsCompute = GetSedimentChunkFragmentTransformsComputeShaderFromPool();
            fragmentTransformsCompute.name = $"{gameObject.name}.fragmentTransformsCompute";
            
            // Indirect args layout: index count, instance count, start index, base vertex, using
            // submesh 0. The instanceCount written here is only an upper bound.
            // ComputeInstanceData later replaces it with the real count through CopyCount at byte
            // offset 4, which is args[1].
            simpleInstanceMeshArgsBuffer =
                new ComputeBuffer(args.Length, sizeof(uint),
                    ComputeBufferType.IndirectArguments);
            args[0] = simpleInstanceMesh.GetIndexCount(0);
            args[1] = (uint)instanceCount;
            args[2] = simpleInstanceMesh.GetIndexStart(0);
            args[3] = simpleInstanceMesh.GetBaseVertex(0);
            // The one args array is reused for all three levels. Each SetData call uploads its
            // current contents before the next level writes over them.
            simpleInstanceMeshArgsBuffer.SetData(args);

            staticInstanceMeshArgsBuffer =
                new ComputeBuffer(args.Length, sizeof(uint),
                    ComputeBufferType.IndirectArguments);
            args[0] = staticInstanceMesh.GetIndexCount(0);
            args[1] = (uint)instanceCount;
            args[2] = staticInstanceMesh.GetIndexStart(0);
            args[3] = staticInstanceMesh.GetBaseVertex(0);
            staticInstanceMeshArgsBuffer.SetData(args);
            
            meltedInstanceMeshArgsBuffer =
                new ComputeBuffer(args.Length, sizeof(uint),
                    ComputeBufferType.IndirectArguments);
            args[0] = meltedInstanceMesh.GetIndexCount(0);
            args[1] = (uint)instanceCount;
            args[2] = meltedInstanceMesh.GetIndexStart(0);
            args[3] = meltedInstanceMesh.GetBaseVertex(0);
            meltedInstanceMeshArgsBuffer.SetData(args);
        }

        /// <summary>
        /// Every field is checked and then nulled. Calling this again, or after only part of the
        /// setup ran, skips any field already cleared.
        /// </summary>
        private void DisposeInstanceData()
        {
            if (instanceDataBuffer != null)
            {
                instanceDataBuffer.Dispose();
                instanceDataBuffer = null;
            }
            if (simpleInstanceDataIndexBuffer != null)
            {
                simpleInstanceDataIndexBuffer.Dispose();
                simpleInstanceDataIndexBuffer = null;
            }
            if (staticInstanceDataIndexBuffer != null)
            {
                staticInstanceDataIndexBuffer.Dispose();
                staticInstanceDataIndexBuffer = null;
            }
            if (meltedInstanceDataIndexBuffer != null)
            {
                meltedInstanceDataIndexBuffer.Dispose();
                meltedInstanceDataIndexBuffer = null;
            }
            if (fragmentTransformsBuffer != null)
            {
                fragmentTransformsBuffer.Dispose();
                fragmentTransformsBuffer = null;
            }
            if (fragmentTransformsBeforeSmoothingBuffer != null)
            {
                fragmentTransformsBeforeSmoothingBuffer.Dispose();
                fragmentTransformsBeforeSmoothingBuffer = null;
            }
            if (simpleInstanceMeshArgsBuffer != null)
            {
                simpleInstanceMeshArgsBuffer.Dispose();
                simpleInstanceMeshArgsBuffer = null;
            }
            if (staticInstanceMeshArgsBuffer != null)
            {
                staticInstanceMeshArgsBuffer.Dispose();
                staticInstanceMeshArgsBuffer = null;
            }
            if (meltedInstanceMeshArgsBuffer != null)
            {
                meltedInstanceMeshArgsBuffer.Dispose();
                meltedInstanceMeshArgsBuffer = null;
            }
            // These use Unity's object truth test, so destroyed shader instances are skipped. Live
            // ones go back to their pools.
            if (fragmentTransformsCompute)
            {
                s_SedimentChunkFragmentTransformsComputePool.Release(fragmentTransformsCompute);
                fragmentTransformsCompute = null;
            }
            if (transformsCompute)
            {
                s_SedimentChunkTransformsComputePool.Release(transformsCompute);
                transformsCompute = null;
            }
        }

        /// <summary>
        /// Binds the chunk's fixed parameters, textures and buffers to kernel 0 of both compute
        /// shaders. It reads instanceDataBuffer, the mesh buffers and the data textures, so
        /// SetupRendererBuffers, SetupInstanceData and the data-texture setup must all run first.
        /// Values that change every frame are set in ComputeInstanceData instead.
        /// </summary>
        private void UpdateInstanceDataProps()
        {
            transformsCompute.SetVector("_MeshSize", meshSize);
            transformsCompute.SetVector("_InstanceSize", (Vector3)instanceSize);
            transformsCompute.SetInt("_InstanceCount", instanceCount);
            transformsCompute.SetVector("_Blocks", (Vector3)(float3)blocks);
            transformsCompute.SetTexture(0, "_DataTexture", fillDataTexture);
            transformsCompute.SetTexture(0, "_StyleDataTexture", styleDataTexture);
            transformsCompute.SetFloat("_EdgeLength", edgeLength);
            transformsCompute.SetVector("_GridExtent", (Vector3)(float3)gridExtents);
            transformsCompute.SetInt("_Unmeltable", unmeltable ? 0 : 1);
            transformsCompute.SetFloat("_AverageTransformLossyScale", averageTransformLossyScale);
            transformsCompute.SetFloat("_SdfDistanceScale", SDF_DISTANCE_SCALE);
            transformsCompute.SetFloat("_MaxMeltGlowDistance", maxMeltGlowDistance);
            transformsCompute.SetFloat("_MaxMeltFractureDistance", MAX_MELT_FRACTURE_DISTANCE);
            transformsCompute.SetFloat("_MaxRegrowGlowDistance", maxRegrowGlowDistance);
            transformsCompute.SetInt("_Seed", (int)seed);
            // A bool3 cast to float3 gives 1 or 0 for each axis. With only mirrorX set, the shader
            // receives (1, 0, 0).
            transformsCompute.SetVector("_Mirror", (Vector3)(float3)new bool3(mirrorX, mirrorY, mirrorZ));
            transformsCompute.SetFloat("_Asymmetry", asymmetry);
            transformsCompute.SetBool("_InstanceFrustumCulling", instanceFrustumCulling);
            transformsCompute.SetBool("_LimitMeshDetail", evalLimitMeshDetail);
            transformsCompute.SetBool("_Unmeltable", unmeltable);
            transformsCompute.SetInt("_SimpleMeshDepth", simpleMeshDepth);
            transformsCompute.SetInt("_StaticMeshDepth", staticMeshDepth);
            transformsCompute.SetInt("_MeltedMeshDepth", meltedMeshDepth);
            transformsCompute.SetBuffer(0, "_InstanceDataBuffer", instanceDataBuffer);
            transformsCompute.SetBuffer(0, "_SimpleInstanceDataIndexBuffer", simpleInstanceDataIndexBuffer);
            transformsCompute.SetBuffer(0, "_StaticInstanceDataIndexBuffer", staticInstanceDataIndexBuffer);
            transformsCompute.SetBuffer(0, "_MeltedInstanceDataIndexBuffer", meltedInstanceDataIndexBuffer);
            
            fragmentTransformsCompute.SetBuffer(0, "_InstanceDataBuffer", instanceDataBuffer);
            fragmentTransformsCompute.SetBuffer(0, "_MeshPivots", meshPivotsBuffer);
            fragmentTransformsCompute.SetBuffer(0, "_MeshSizes", meshSizesBuffer);
            fragmentTransformsCompute.SetBuffer(0, "_MeshOrientations", meshOrientationsBuffer);
            fragmentTransformsCompute.SetBuffer(0, "_MeshStripes", meshStripesBuffer);
            fragmentTransformsCompute.SetBuffer(0, "_MeshParentIndicies", meshParentIndiciesBuffer);
            fragmentTransformsCompute.SetBuffer(0, "_MeshDepths", meshDepthsBuffer);
            fragmentTransformsCompute.SetTexture(0, "_DataTexture", fillDataTexture);
            fragmentTransformsCompute.SetTexture(0, "_StyleDataTexture", styleDataTexture);
            fragmentTransformsCompute.SetTexture(0, "_NoiseTexture", noiseTexture);
            fragmentTransformsCompute.SetFloat("_EdgeLength", edgeLength);
            fragmentTransformsCompute.SetVector("_GridExtent", (Vector3)(float3)gridExtents);
            fragmentTransformsCompute.SetInt("_Unmeltable", unmeltable ? 0 : 1);
            fragmentTransformsCompute.SetFloat("_MeltDistortAmount", meltDistortAmount);
            // 1 only when reality-melting renderers exist and preview melting is off.
            fragmentTransformsCompute.SetInt("_HasRealityObject", hasRealityMeltingObjects && !previewRealityMelting ? 1 : 0);
            fragmentTransformsCompute.SetInt(prop_ForceRevealRealityMelting, forceRevealRealityMelting ? 1 : 0);
            fragmentTransformsCompute.SetFloat("_AverageTransformLossyScale", averageTransformLossyScale);
            fragmentTransformsCompute.SetFloat("_SdfDistanceScale", SDF_DISTANCE_SCALE);
            fragmentTransformsCompute.SetFloat("_MaxMeltGlowDistance", maxMeltGlowDistance);
            fragmentTransformsCompute.SetFloat("_MaxMeltFractureDistance", MAX_MELT_FRACTURE_DISTANCE);
            fragmentTransformsCompute.SetFloat("_MaxRegrowGlowDistance", maxRegrowGlowDistance);
            fragmentTransformsCompute.SetInt("_HasMeltGlowAxis", meltGlowAxis != null ? 1 : 0);
            fragmentTransformsCompute.SetBool("_LimitMeshDetail", evalLimitMeshDetail);
            fragmentTransformsCompute.SetBool("_Unmeltable", unmeltable);
            fragmentTransformsCompute.SetInt("_SimpleMeshDepth", simpleMeshDepth);
            fragmentTransformsCompute.SetInt("_StaticMeshDepth", staticMeshDepth);
            fragmentTransformsCompute.SetInt("_MeltedMeshDepth", meltedMeshDepth);
            fragmentTransformsCompute.SetFloat("_RealityMeltScale", realityMeltScale);
            fragmentTransformsCompute.SetInt("_InvertRealityMelt", invertRealityMelt ? 1 : 0);
            fragmentTransformsCompute.SetInt("_InstanceCount", instanceCount);
            fragmentTransformsCompute.SetInt("_FragmentCount", fragmentCount);
            fragmentTransformsCompute.SetInt("_MeshFragmentCount", meshFragmentCount);
            fragmentTransformsCompute.SetBuffer(0, "_FragmentTransformsBuffer", fragmentTransformsBuffer);
            fragmentTransformsCompute.SetBuffer(0, "_FragmentTransformsBeforeSmoothingBuffer", fragmentTransformsBeforeSmoothingBuffer);
        }

        /// <summary>
        /// Fills the three index buffers and the fragment matrices for this camera. With instance
        /// frustum culling on, it runs every time, because the result depends on the camera matrix.
        /// Without culling, it skips the work once glows have faded, the fill texture is Idle and
        /// nothing has raised computeRunRequired.
        /// </summary>
        private void ComputeInstanceData(Camera camera)
        {
            if (instanceFrustumCulling)
            {
                // Chunk local → world → camera → clip space, so the kernel can test instances in
                // the chunk's own coordinates.
                transformsCompute.SetMatrix(prop_LocalViewProjection,
                    camera.projectionMatrix * camera.worldToCameraMatrix * transform.localToWorldMatrix);
            }
            else if (glowsHaveFadedOut
                     && fillDataTextureState == FillDataTextureState.Idle
                     && !computeRunRequired)
            {
                // Early out if computing intances isn't required.
                return;
            }
            // Cleared before dispatching, so any request made earlier is met by this run.
            computeRunRequired = false;
            
            transformsCompute.SetInt(prop_Regrow, evalCanRegrow ? 1 : 0);
            transformsCompute.SetFloat(prop_GlowCooldownElapsed, GlowCooldownElapsed(elapsedSinceLastPropagate));
            transformsCompute.SetFloat(prop_FractureCooldownElapsed, FractureCooldownElapsed(elapsedSinceLastPropagate));
            transformsCompute.SetFloat(prop_RegrowGlowCooldownElapsed, RegrowGlowCooldownElapsed(elapsedSinceLastPropagate));
            // Append counters must start at zero each run, or indices from the previous run would
            // pile up and overflow capacity.
            simpleInstanceDataIndexBuffer.SetCounterValue(0);
            staticInstanceDataIndexBuffer.SetCounterValue(0);
            meltedInstanceDataIndexBuffer.SetCounterValue(0);
            // One thread per instance in groups of 64. For example, 1000 instances gives
            // ceil(15.6) = 16 groups (1024 threads).
            transformsCompute.Dispatch(0, (int)math.ceil(instanceCount / 64f), 1, 1);
            // Writes each append counter into args[1] of the matching args buffer (byte offset 4),
            // so the indirect draw uses exactly the count that was appended.
            ComputeBuffer.CopyCount(simpleInstanceDataIndexBuffer, simpleInstanceMeshArgsBuffer, sizeof(uint));
            ComputeBuffer.CopyCount(staticInstanceDataIndexBuffer, staticInstanceMeshArgsBuffer, sizeof(uint));
            ComputeBuffer.CopyCount(meltedInstanceDataIndexBuffer, meltedInstanceMeshArgsBuffer, sizeof(uint));

            fragmentTransformsCompute.SetInt(prop_Regrow, evalCanRegrow ? 1 : 0);
            fragmentTransformsCompute.SetFloat(prop_GlowCooldownElapsed, GlowCooldownElapsed(elapsedSinceLastPropagate));
            fragmentTransformsCompute.SetFloat(prop_FractureCooldownElapsed, FractureCooldownElapsed(elapsedSinceLastPropagate));
            fragmentTransformsCompute.SetFloat(prop_RegrowGlowCooldownElapsed, RegrowGlowCooldownElapsed(elapsedSinceLastPropagate));
            // Dispatched after the instance kernel, because it reads instanceDataBuffer, which
            // that kernel has just written. It uses one thread per fragment, also in groups of 64.
            fragmentTransformsCompute.Dispatch(0, (int)math.ceil(fragmentCount / 64f), 1, 1);
        }

        #endregion
        #region Rendering pipeline

        private void SetupMaterialProps()
        {
            visualsMaterialProps = new MaterialPropertyBlock();
        }

        private void DisposeMaterialProps()
        {
            visualsMaterialProps = null;
        }

        /// <summary>
        /// Rebuilds the whole material block. Clear removes everything, including _MainColor, the
        /// glow gradient, the depth texture values and the per-draw matrix and index buffer.
        /// Whatever is not set again here stays unset until later: when useCustomColor is off, the
        /// material's own color shows. The per-draw entries are set again in RenderVisuals.
        /// </summary>
        private void UpdateMaterialProps()
        {
            // The override, when enabled, replaces the project-wide bevel size.
            float bevelSize = enableBevelSizeOverride ? bevelSizeOverride : SedimentSettings.instance.sedimentChunkBevelSize;
            visualsMaterialProps.Clear();
            visualsMaterialProps.SetTexture("_DataTexture", fillDataTexture);
            visualsMaterialProps.SetTexture("_StyleDataTexture", styleDataTexture);
            visualsMaterialProps.SetTexture("_NoiseTexture", noiseTexture);
            visualsMaterialProps.SetFloat("_EdgeLength", edgeLength);
            visualsMaterialProps.SetVector("_GridExtent", (Vector3)(float3)gridExtents);
            visualsMaterialProps.SetVector("_MeshSize", meshSize);
            visualsMaterialProps.SetVector("_InstanceSize", (Vector3)instanceSize);
            visualsMaterialProps.SetVector("_Blocks", (Vector3)(float3)blocks);
            visualsMaterialProps.SetInt("_Seed", (int)seed);
            visualsMaterialProps.SetFloat("_WobbleAmplitude", evalWobbleAmplitude);
            visualsMaterialProps.SetFloat("_MeltSinkAmount", evalMeltSinkAmount);
            visualsMaterialProps.SetFloat("_MeltDistortAmount", meltDistortAmount);
            // Converts the bevel to mesh units. A bevel of 0.02 with an averageMeshScale of 2
            // gives 0.01.
            visualsMaterialProps.SetFloat("_BevelSize", bevelSize / averageMeshScale);
            visualsMaterialProps.SetFloat("_AverageTransformLossyScale", averageTransformLossyScale);
            visualsMaterialProps.SetInt("_ScaleInverted", scaleInverted);
            visualsMaterialProps.SetFloat("_Border1", depthIntersectionGlowSize);
            visualsMaterialProps.SetFloat("_Border1_Power", depthIntersectionGlowPower);
            visualsMaterialProps.SetInt("_Unmeltable", unmeltable ? 1 : 0);
            visualsMaterialProps.SetFloat("_SdfDistanceScale", SDF_DISTANCE_SCALE);
            visualsMaterialProps.SetFloat("_MaxMeltGlowDistance", maxMeltGlowDistance);
            visualsMaterialProps.SetFloat("_MaxMeltFractureDistance", MAX_MELT_FRACTURE_DISTANCE);
            visualsMaterialProps.SetFloat("_MaxRegrowGlowDistance", maxRegrowGlowDistance);
            visualsMaterialProps.SetFloat("_MeltGlowBrightness", meltGlowBrightness);
            visualsMaterialProps.SetVector("_Mirror", (Vector3)(float3)new bool3(mirrorX, mirrorY, mirrorZ));
            visualsMaterialProps.SetInt("_HasMeltGlowAxis", meltGlowAxis != null ? 1 : 0);
            if (meltGlowAxis != null)
            {
                // Maps points from chunk local space into the glow axis transform's local space.
                visualsMaterialProps.SetMatrix("_MeltGlowAxis", meltGlowAxis.worldToLocalMatrix * transform.localToWorldMatrix);
            }
            visualsMaterialProps.SetBuffer("_MeshPivots", meshPivotsBuffer);
            visualsMaterialProps.SetBuffer("_MeshSizes", meshSizesBuffer);
            visualsMaterialProps.SetBuffer("_MeshOrientations", meshOrientationsBuffer);
            visualsMaterialProps.SetBuffer("_MeshStripes", meshStripesBuffer);
            visualsMaterialProps.SetBuffer("_InstanceDataBuffer", instanceDataBuffer);
            visualsMaterialProps.SetInt("_MeshFragmentCount", meshFragmentCount);
            visualsMaterialProps.SetBuffer("_FragmentTransformsBuffer", fragmentTransformsBuffer);
            visualsMaterialProps.SetBuffer("_FragmentTransformsBeforeSmoothingBuffer", fragmentTransformsBeforeSmoothingBuffer);
            
            if (useCustomColor)
            {
                visualsMaterialProps.SetColor("_MainColor", color);
            }

            // Called after Clear so the gradient and depth values come back into the fresh block.
            // Both return early if their source is unset or is not this chunk's own.
            UpdateGlowGradient(gradientController);
            UpdateDepthTexture(depthBaker);
        }

        /// <summary>
        /// Adds chunk data to every material slot of each reality-melting renderer. For each slot,
        /// the existing block is read, extended and written back, so properties other code set on
        /// that slot stay in place. It also stores each renderer's slot count, which
        /// UpdateRealityMelting reuses. A missing or destroyed renderer gets a count of 0 and is
        /// skipped.
        /// </summary>
        private void SetupRealityMelting()
        {
            if (!hasRealityMeltingObjects)
            {
                return;
            }
            
            realityProperties = new MaterialPropertyBlock();
            if (hasRealityMeltingMeshes)
            {
                realityObjectSharedMaterialCounts = new int[realityMeltingObjects.Length];
                for (int i = 0; i < realityMeltingObjects.Length; ++i)
                {
                    MeshRenderer meshRenderer = realityMeltingObjects[i];
                    Material[] sharedMaterials = meshRenderer ? meshRenderer.sharedMaterials : null;
                    realityObjectSharedMaterialCounts[i] = sharedMaterials != null ? sharedMaterials.Length : 0;
                    for (int j = 0; j < realityObjectSharedMaterialCounts[i]; ++j)
                    {
                        realityProperties.Clear();
                        meshRenderer.GetPropertyBlock(realityProperties, j);
                        realityProperties.SetInt("_HasSedimentChunkDataTexture", 1);
                        // World → chunk local → data-texture space, so the other renderer's shader
                        // can sample this chunk's fill data at its own world positions.
                        realityProperties.SetMatrix("_WorldToSedimentChunkData", localToDataMatrix * transform.worldToLocalMatrix);
                        realityProperties.SetFloat("_SedimentChunkSdfDistanceScale", SDF_DISTANCE_SCALE);
                        realityProperties.SetTexture("_SedimentChunkDataTexture", fillDataTexture);
                        realityProperties.SetFloat("_RealityMeltScale", realityMeltScale);
                        realityProperties.SetInt("_DisableRealityMeltAlphaMask", disableRealityMeltAlphaMask ? 1 : 0);
                        realityProperties.SetInt("_InvertRealityMelt", invertRealityMelt ? 1 : 0);
                        realityProperties.SetInt("_SedimentChunkUnmeltable", unmeltable ? 1 : 0);
                        meshRenderer.SetPropertyBlock(realityProperties, j);
                    }
                }   
            }

            // Same per-slot steps as the mesh renderers above, applied to skinned meshes with
            // their own count array.
            if (hasRealityMeltingSkinnedMeshes)
            {
                realitySkinnedMeshesSharedMaterialCounts = new int[realityMeltingSkinnedMeshes.Length];
                for (int i = 0; i < realityMeltingSkinnedMeshes.Length; ++i)
                {
                    SkinnedMeshRenderer meshRenderer = realityMeltingSkinnedMeshes[i];
                    Material[] sharedMaterials = meshRenderer ? meshRenderer.sharedMaterials : null;
                    realitySkinnedMeshesSharedMaterialCounts[i] = sharedMaterials != null ? sharedMaterials.Length : 0;
                    for (int j = 0; j < realitySkinnedMeshesSharedMaterialCounts[i]; ++j)
                    {
                        realityProperties.Clear();
                        meshRenderer.GetPropertyBlock(realityProperties, j);
                        realityProperties.SetInt("_HasSedimentChunkDataTexture", 1);
                        realityProperties.SetMatrix("_WorldToSedimentChunkData", localToDataMatrix * transform.worldToLocalMatrix);
                        realityProperties.SetFloat("_SedimentChunkSdfDistanceScale", SDF_DISTANCE_SCALE);
                        realityProperties.SetTexture("_SedimentChunkDataTexture", fillDataTexture);
                        realityProperties.SetFloat("_RealityMeltScale", realityMeltScale);
                        realityProperties.SetInt("_DisableRealityMeltAlphaMask", disableRealityMeltAlphaMask ? 1 : 0);
                        realityProperties.SetInt("_InvertRealityMelt", invertRealityMelt ? 1 : 0);
                        realityProperties.SetInt("_SedimentChunkUnmeltable", unmeltable ? 1 : 0);
                        meshRenderer.SetPropertyBlock(realityProperties, j);
                    }
                } 
            }
        }

        /// <summary>
        /// Public entry point for use after the reality-melting arrays change. It does nothing
        /// before setup. It works out both presence flags again, then rebinds the compute and
        /// material properties that depend on them, including _HasRealityObject. Last, it writes
        /// the chunk data into the listed renderers.
        /// </summary>
        public void RefreshRealityMelting()
        {
            if (!rendererReady)
            {
                return;
            }
            
            hasRealityMeltingMeshes = realityMeltingObjects != null && realityMeltingObjects.Length != 0;
            hasRealityMeltingSkinnedMeshes = realityMeltingSkinnedMeshes != null && realityMeltingSkinnedMeshes.Length != 0;
            UpdateInstanceDataProps();
            UpdateMaterialProps();
            SetupRealityMelting();
        }

        /// <summary>
        /// The flag is stored even before setup, so UpdateInstanceDataProps picks it up when the
        /// visuals are built. Once ready, the value is pushed at once and a compute run is forced,
        /// so the next render applies it even if ComputeInstanceData would otherwise return early.
        /// </summary>
        public void ForceRevealRealityMelting(bool reveal)
        {
            forceRevealRealityMelting = reveal;
            if (!rendererReady)
            {
                return;
            }

            fragmentTransformsCompute.SetInt(prop_ForceRevealRealityMelting, forceRevealRealityMelting ? 1 : 0);
            computeRunRequired = true;

        }

        /// <summary>
        /// Runs after each completed visuals update. For each slot recorded in SetupRealityMelting,
        /// it updates only the two values that change over time: the world-to-data matrix and the
        /// regrow-glow cooldown. Renderers destroyed since setup fail the Unity truth test and are
        /// skipped.
        /// </summary>
        private void UpdateRealityMelting()
        {
            if (hasRealityMeltingMeshes)
            {
                for (int i = 0; i < realityMeltingObjects.Length; ++i)
                {
                    MeshRenderer meshRenderer = realityMeltingObjects[i];
                    for (int j = 0, n = realityObjectSharedMaterialCounts[i]; j < n; ++j)
                    {
                        realityProperties.Clear();
                        if (meshRenderer)
                        {
                            meshRenderer.GetPropertyBlock(realityProperties, j);
                            realityProperties.SetMatrix(prop_WorldToSedimentChunkData, localToDataMatrix * transform.worldToLocalMatrix);
                            realityProperties.SetFloat(prop_SedimentChunkRegrowGlowCooldownElapsed,
                                RegrowGlowCooldownElapsed(elapsedSinceLastPropagate));
                            meshRenderer.SetPropertyBlock(realityProperties, j);
                        }
                    }
                }
            }
            if (hasRealityMeltingSkinnedMeshes)
            {
                for (int i = 0; i < realityMeltingSkinnedMeshes.Length; ++i)
                {
                    SkinnedMeshRenderer meshRenderer = realityMeltingSkinnedMeshes[i];
                    for (int j = 0, n = realitySkinnedMeshesSharedMaterialCounts[i]; j < n; ++j)
                    {
                        realityProperties.Clear();
                        if (meshRenderer)
                        {
                            meshRenderer.GetPropertyBlock(realityProperties, j);
                            realityProperties.SetMatrix(prop_WorldToSedimentChunkData, localToDataMatrix * transform.worldToLocalMatrix);
                            realityProperties.SetFloat(prop_SedimentChunkRegrowGlowCooldownElapsed,
                                RegrowGlowCooldownElapsed(elapsedSinceLastPropagate));
                            meshRenderer.SetPropertyBlock(realityProperties, j);
                        }
                    }
                }
            }
        } 

        /// <summary>
        /// Uploads the per-fragment data of the selected mesh scale set, so SelectRendererResources
        /// must have run first. Strides are 12 bytes for pivots and sizes (float3), and 4 bytes for
        /// orientations and stripes (float) and for parent indices and depths (int).
        /// </summary>
        private void SetupRendererBuffers()
        {
            using var _ = s_SetupRenderBuffersPerfMarker.Auto();
            meshPivotsBuffer =
                new ComputeBuffer(selectedScaleMeshData.pivots.Length, 3 * sizeof(float));
            meshSizesBuffer =
                new ComputeBuffer(selectedScaleMeshData.sizes.Length, 3 * sizeof(float));
            meshOrientationsBuffer =
                new ComputeBuffer(selectedScaleMeshData.orientations.Length, sizeof(float));
            meshStripesBuffer =
                new ComputeBuffer(selectedScaleMeshData.stripes.Length, sizeof(float));
            meshParentIndiciesBuffer =
                new ComputeBuffer(selectedScaleMeshData.parentIndicies.Length, sizeof(int));
            meshDepthsBuffer =
                new ComputeBuffer(selectedScaleMeshData.depths.Length, sizeof(int));
            meshPivotsBuffer.SetData(selectedScaleMeshData.pivots);
            meshSizesBuffer.SetData(selectedScaleMeshData.sizes);
            meshOrientationsBuffer.SetData(selectedScaleMeshData.orientations);
            meshStripesBuffer.SetData(selectedScaleMeshData.stripes);
            meshParentIndiciesBuffer.SetData(selectedScaleMeshData.parentIndicies);
            meshDepthsBuffer.SetData(selectedScaleMeshData.depths);
        }
        
        /// <summary>
        /// Null-conditional disposal, so buffers that were never created are skipped.
        /// </summary>
        private void DisposeRendererBuffers()
        {
            meshPivotsBuffer?.Dispose();
            meshPivotsBuffer = null;
            meshSizesBuffer?.Dispose();
            meshSizesBuffer = null;
            meshOrientationsBuffer?.Dispose();
            meshOrientationsBuffer = null;
            meshStripesBuffer?.Dispose();
            meshStripesBuffer = null;
            meshParentIndiciesBuffer?.Dispose();
            meshParentIndiciesBuffer = null;
            meshDepthsBuffer?.Dispose();
            meshDepthsBuffer = null;
        }

        #endregion
        #region Visuals selection, update and drawing

        /// <summary>
        /// Shared by all chunks and loaded from Resources the first time any chunk needs it.
        /// </summary>
        static SedimentChunkMeshData s_DefaultMeshData;

        /// <summary>
        /// Chooses the mesh data and material, preferring overrides, and sets up the three level
        /// meshes. If no mesh data can be found, it returns early and leaves the level fields from
        /// the previous selection in place.
        /// </summary>
        private void SelectRendererResources()
        {
            if (s_DefaultMeshData == null)
            {
                s_DefaultMeshData = Resources.Load<SedimentChunkMeshData>("SedimentChunkMeshData");
            }

            selectedInstanceMeshData = overrideMeshData != null ? overrideMeshData : s_DefaultMeshData;
            selectedInstanceMaterial = overrideMaterial != null ? overrideMaterial : instanceMaterial;
            if (selectedInstanceMeshData == null)
            {
                return;
            }

            var scales = selectedInstanceMeshData.scales;
            // The override is clamped to a valid index. With 3 scale sets, an override of 5 gives
            // 2 and −1 gives 0. Without the override, the first set is used.
            var scaleIndex = enableMeshScalesetOverride ? math.clamp(meshScalesetOverride, 0, scales.Length - 1) : 0;
            selectedScaleMeshData = scales[scaleIndex];

            // Levels of detail: simple, static and melted, each a depth of the fragment hierarchy
            var meshForLod = selectedScaleMeshData.meshForLod;
            simpleMeshDepth = meshForLod[0];
            // With one entry in meshForLod, all three levels share depth meshForLod[0]. With two
            // entries, static and melted both use meshForLod[1]. With three or more, static uses
            // [1] and melted uses the last entry.
            staticMeshDepth = meshForLod[math.min(1, meshForLod.Length - 1)];
            meltedMeshDepth = meshForLod[meshForLod.Length - 1];
            simpleInstanceMesh = selectedScaleMeshData.meshes[simpleMeshDepth];
            staticInstanceMesh = selectedScaleMeshData.meshes[staticMeshDepth];
            meltedInstanceMesh = selectedScaleMeshData.meshes[meltedMeshDepth];
            meshFragmentCount = selectedScaleMeshData.pivots.Length;

            meshSize = simpleInstanceMesh.bounds.size;
            float3 lossyScale = transform.lossyScale;
            // The mean of the absolute scale. A lossy scale of (2, −2, 1) gives 5/3.
            averageTransformLossyScale = math.csum(math.abs(lossyScale)) / 3f;
            // 1 when an odd number of axes are negative, which mirrors the mesh. (2, −2, 1) gives
            // a product of −4, so the value is 1.
            scaleInverted = lossyScale.x * lossyScale.y * lossyScale.z < 0 ? 1 : 0;
            // The mean ratio of instance size to mesh size. An instanceSize of (1,1,1) with a mesh
            // of (0.5,0.5,0.5) gives 2. If any mesh dimension is 0, it falls back to 1 to avoid
            // dividing by zero.
            averageMeshScale = math.cmin(meshSize) > 0f ? math.csum(instanceSize / (float3)meshSize) / 3f : 1f;
        }

        /// <summary>
        /// Schedules the job that writes this frame's node states into the CPU copies of the data
        /// textures, in batches of 64 texels. Before setup, it returns the incoming dependency
        /// unchanged so the caller's chain of jobs goes on. OnVisualsUpdateJobsCompleted must be
        /// called after the returned handle completes, to upload the results.
        /// </summary>
        JobHandle ScheduleVisualsUpdateJobs(JobHandle dependency)
        {
            if (!rendererReady)
            {
                return dependency;
            }

            // Sculptors only change the style while they are live, otherwise the fill is all that moves
            if (liveSculptors)
            {
                updateDataTexturesJob.gridExtents = gridExtents;
                updateDataTexturesJob.canRegrow = evalCanRegrow;
                updateDataTexturesJob.unmeltable = unmeltable;
                updateDataTexturesJob.edgeLength = edgeLength;
                updateDataTexturesJob.nodeSculptorStates = nodeSculptorStatesDoubleBuffer.activeBuffer;
                updateDataTexturesJob.nodeDynamicStates = volatileDynamicStateContainer;
                // GetPixelData returns a NativeArray over the texture's own CPU memory, so the job
                // writes straight into the texture data that Apply later uploads.
                updateDataTexturesJob.sourceFillDataTexture = sourceFillDataTexture.GetPixelData<v64>(0);
                updateDataTexturesJob.styleDataTexture = styleDataTexture.GetPixelData<Color32>(0);
                return updateDataTexturesJob.Schedule(texelCount, 64, dependency);
            }

            // Without live sculptors, only the source fill texture is written.
            updateSourceFillDataTextureJob.gridExtents = gridExtents;
            updateSourceFillDataTextureJob.canRegrow = evalCanRegrow;
            updateSourceFillDataTextureJob.unmeltable = unmeltable;
            updateSourceFillDataTextureJob.edgeLength = edgeLength;
            updateSourceFillDataTextureJob.nodeDynamicStates = volatileDynamicStateContainer;
            updateSourceFillDataTextureJob.sourceFillDataTexture = sourceFillDataTexture.GetPixelData<v64>(0);
            return updateSourceFillDataTextureJob.Schedule(texelCount, 64, dependency);
        }

        /// <summary>
        /// Sends the CPU texture data to the GPU without rebuilding mipmaps. It marks the fill
        /// texture as Changed so UpdateFillDataTexture dispatches again, and forces a compute run.
        /// It then refreshes the per-slot data of the reality-melting renderers.
        /// </summary>
        void OnVisualsUpdateJobsCompleted()
        {
            if (!rendererReady)
            {
                return;
            }

            sourceFillDataTexture.Apply(false);
            styleDataTexture.Apply(false);
            fillDataTextureState = FillDataTextureState.Changed;
            computeRunRequired = true;
            UpdateRealityMelting();
        }

        /// <summary>
        /// The ??= keeps a second enable from registering a second draw callback.
        /// </summary>
        void EnableVisuals()
        {
            renderVisualsCallback ??= new CameraDrawCallback(gameObject, (renderContext, camera) => RenderVisuals(camera));
        }

        /// <summary>
        /// Stops the callback and drops it, so a later EnableVisuals makes a fresh one.
        /// </summary>
        void DisableVisuals()
        {
            renderVisualsCallback?.Stop();
            renderVisualsCallback = null;
        }

        /// <summary>
        /// Per-camera draw. Cheap rejections come first: readiness, distance, the optional frustum
        /// test, then the static-mesh swap. Only after those does it run the fill kernel and
        /// instance compute, then draw the three levels. The order matters, because each draw reads
        /// buffers filled by ComputeInstanceData.
        /// </summary>
        internal void RenderVisuals(Camera camera)
        {
            if (!rendererReady || !visualsAreValid || disableDrawing)
            {
                return;
            }

            // Compares squared distances to avoid a square root. A cullDistance of 100 rejects
            // cameras more than 10000 squared units from the bounds.
            if (worldBounds.SqrDistance(camera.transform.position) > cullDistance * cullDistance)
            {
                return;
            }

            if (earlyFrustumCulling)
            {
                GeometryUtility.CalculateFrustumPlanes(camera, frustumPlanes);
                if (!GeometryUtility.TestPlanesAABB(frustumPlanes, worldBounds))
                {
                    return;
                }
            }

            // Far from the camera the baked static mesh is shown instead
            if (ToggleStaticMesh(camera))
            {
                return;
            }

            UpdateFillDataTexture();
            ComputeInstanceData(camera);

            visualsMaterialProps.SetMatrix(prop_LocalToWorld, transform.localToWorldMatrix);
            DrawInstanceLevel(camera, simpleInstanceMesh, simpleInstanceDataIndexBuffer, simpleInstanceMeshArgsBuffer);
            DrawInstanceLevel(camera, staticInstanceMesh, staticInstanceDataIndexBuffer, staticInstanceMeshArgsBuffer);
            DrawInstanceLevel(camera, meltedInstanceMesh, meltedInstanceDataIndexBuffer, meltedInstanceMeshArgsBuffer);
        }

        /// <summary>
        /// Points the shared property block at this level's index buffer, so the shader maps each
        /// drawn instance to its entry in instanceDataBuffer. The instance count comes from
        /// argsBuffer at offset 0, which ComputeInstanceData filled. worldBounds serves as the
        /// culling bounds for the whole draw.
        /// </summary>
        void DrawInstanceLevel(Camera camera, Mesh levelMesh, ComputeBuffer instanceDataIndexBuffer, ComputeBuffer argsBuffer)
        {
            visualsMaterialProps.SetBuffer(prop_InstanceDataIndexBuffer, instanceDataIndexBuffer);
            Graphics.DrawMeshInstancedIndirect(levelMesh, 0, selectedInstanceMaterial, worldBounds, argsBuffer, 0, visualsMaterialProps,
                shadowCastingMode, receiveShadows, renderLayer, camera);
        }

        /// <summary>
        /// The gradient from the controller's position to its end point, in this chunk's space: dot(packed, (p, 1)) is 0 at the base and 1 at the end
        /// </summary>
        float4 PackGlowGradient(SedimentChunkGradientController controller)
        {
            // Dividing the axis by its squared length turns the dot product into a fraction of the
            // base-to-end distance. With base (0,0,0) and end (0,2,0), the axis becomes (0,0.5,0)
            // and w is 0, so the point (0,1,0) gives 0.5. EPSILON keeps the division finite when
            // the end point equals the base.
            float3 basePoint = transform.InverseTransformPoint(controller.transform.position);
            float3 endPoint = transform.InverseTransformPoint(controller.transform.TransformPoint(controller.gradientEndPointOffset));
            float3 axis = endPoint - basePoint;
            axis /= math.max(math.lengthsq(axis), math.EPSILON);
            return new float4(axis, -math.dot(axis, basePoint));
        }

        /// <summary>
        /// Static event handler, shared by all chunks. It acts only for this chunk's own
        /// controller. The null check on the property block covers events raised before setup or
        /// after teardown.
        /// </summary>
        void UpdateGlowGradient(SedimentChunkGradientController controller)
        {
            if (controller != null && controller == gradientController && visualsMaterialProps != null)
            {
                visualsMaterialProps.SetVector("_PackedGlowGradient", PackGlowGradient(controller));
            }
        }

        /// <summary>
        /// Static event handler, filtered to this chunk's baker. When the baker has no depth, only
        /// the flag is cleared, and any depth texture set earlier stays in the block until the next
        /// Clear.
        /// </summary>
        void UpdateDepthTexture(DepthBaker baker)
        {
            if (baker != null && baker == depthBaker && visualsMaterialProps != null)
            {
                visualsMaterialProps.SetInt("_HasDepthTexture", baker.hasDepth ? 1 : 0);
                if (baker.hasDepth)
                {
                    visualsMaterialProps.SetTexture("_DepthTexture", baker.depthTexture);
                    visualsMaterialProps.SetMatrix("_WorldToDepth", baker.worldToLocal);
                    visualsMaterialProps.SetVector("_DepthBoxSize", baker.boxSize);
                }
            }
        }

        #endregion
        #region Visuals

        /// <summary>
        /// Builds every visual resource in the order they depend on one another. Selection first,
        /// because meshFragmentCount comes from it. Then textures and mesh buffers, because
        /// instance setup and property binding read them. rendererReady is set last, so jobs and
        /// draw callbacks never see a half-built state. computeRunRequired makes the first render
        /// compute instances.
        /// </summary>
        private void SetupVisuals()
        {
            renderLayer = SedimentLayer;
            SelectRendererResources();
            
            // For example, blocks of (4, 2, 3) gives 24 instances. With 10 fragments per mesh,
            // that makes 240 fragments.
            instanceCount = blocks.x * blocks.y * blocks.z;
            fragmentCount = instanceCount * meshFragmentCount;
            hasRealityMeltingMeshes = realityMeltingObjects != null && realityMeltingObjects.Length != 0;
            hasRealityMeltingSkinnedMeshes = realityMeltingSkinnedMeshes != null && realityMeltingSkinnedMeshes.Length != 0;
            // These static events must be unsubscribed in TearDownVisuals, or they would go on
            // calling this chunk after it is torn down.
            SedimentChunkGradientController.OnGradientChanged += UpdateGlowGradient;
            DepthBaker.textureUpdated += UpdateDepthTexture;
            SetupVisualsDataTextures();
            SetupRendererBuffers();
            SetupInstanceData();
            UpdateInstanceDataProps();
            SetupMaterialProps();
            UpdateMaterialProps();
            SetupRealityMelting();
            rendererReady = true;
            computeRunRequired = true;
        }

        private void TearDownVisuals()
        {
            // Cleared first so job scheduling, completion and rendering stop using the resources
            // before they are freed.
            rendererReady = false;
            TearDownVisualsDataTextures();
            DisposeInstanceData();
            DisposeMaterialProps();
            DisposeRendererBuffers();
            SedimentChunkGradientController.OnGradientChanged -= UpdateGlowGradient;
            DepthBaker.textureUpdated -= UpdateDepthTexture;
        }

        /// <summary>
        /// Applies changed settings. When counts or texture sizes differ from the allocated ones,
        /// everything is rebuilt. Otherwise, only the properties are rebound. In both cases, the
        /// data textures are reset and a compute run is forced. SelectRendererResources runs before
        /// the validity check, so the selected meshes and scale values update even when the method
        /// then returns early.
        /// </summary>
        private void RefreshVisuals()
        {
            SelectRendererResources();
            
            if (!visualsAreValid || !nodeStaticStates.IsCreated)
            {
                return;
            }

            var newInstanceCount = blocks.x * blocks.y * blocks.z;
            var newFragmentCount = newInstanceCount * meshFragmentCount;

            if (instanceCount != newInstanceCount
                || fragmentCount != newFragmentCount
                || fillDataTexture.width != textureSize.x || fillDataTexture.height != textureSize.y || fillDataTexture.depth != textureSize.z
                || styleDataTexture.width != textureSize.x || styleDataTexture.height != textureSize.y || styleDataTexture.depth != textureSize.z)
            {
                // The buffer and texture sizes no longer match, so the visuals are rebuilt.
                TearDownVisuals();
                // SetupVisuals selects resources again and works out the counts again.
                SetupVisuals();
            }
            else
            {
                UpdateInstanceDataProps();
                UpdateMaterialProps();
                SetupRealityMelting();
            }
            
            ResetVisualsDataTextures();
            computeRunRequired = true;
        }
        
        #endregion
    }
}

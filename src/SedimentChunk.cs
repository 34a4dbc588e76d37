/*
 * Manages a chunk's box colliders and its baked static mesh. Collision runs as a job chain: leaf
 * octree nodes are evaluated first, then each parent level from the bottom up. Collider
 * instructions are then built in parallel and sorted, and once the chain completes they are copied
 * onto a fixed pool of BoxColliders on a hidden child object. SetupCollision must run before
 * scheduling to allocate the octrees, instruction list and per-level jobs, and TearDownCollision
 * disposes them. Baking dispatches a compute shader once for each of three instance levels, reads
 * back the appended triangles, and combines the three meshes into one shown through a MeshFilter
 * and MeshRenderer. ShouldShowStaticMesh decides whether that renderer is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DelaunatorSharp;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Serialization;

namespace Brivatia
{
    [RequireComponent(typeof(TransformChangeDetector))]
    [AddComponentMenu("Sediment/Solid Sediment Chunk")]
    [ExecuteAlways]
    public partial class SedimentChunk : MonoBehaviour, ITransformChangeListener
    {

        #region Baking

            /// <summary>
            /// Guards Bake and Unbake so each acts only on a state change. While false,
            /// ShouldShowStaticMesh always returns false.
            /// </summary>
            public bool        isBaked;
            /// <summary>
            /// Holds the combined mesh once CreateStaticMesh finishes. During baking,
            /// CreateStaticMeshForLevel also assigns each level's temporary mesh here, until the
            /// combined mesh replaces it.
            /// </summary>
            public Mesh        bakedStaticMesh;
            
            public bool        previewStaticMesh;
            
            /// <summary>
            /// Applied only when GenerateColliders first creates the collision object, so a later
            /// change does not move an existing object to the new layer.
            /// </summary>
            [LayerField]
            public int collisionLayer;

            #region Collision

                /// <summary>
                /// Cleared on each schedule, then appended to in parallel by the instruction job
                /// and sorted in place by the sort job. Its initial capacity is the larger of
                /// maxColliderCount and the leaf node count.
                /// </summary>
                NativeList<ColliderInstruction> colliderInstructions;
                
                /// <summary>
                /// Static per-node data for collision. Its depth sets how many child-level jobs run
                /// in each chain.
                /// </summary>
                NativeOctree<OctreeNode>             collisionOctree;
                /// <summary>
                /// Per-node results. The leaf job writes its leaf slice, the child-level jobs write
                /// the whole node array, and the instruction job reads it.
                /// </summary>
                NativeOctree<OctreeNodeDynamicState> collisionOctreeDynamicState;
                
                GameObject              collisionGameObject;
                /// <summary>
                /// Fixed pool of maxColliderCount colliders, created disabled and reused every
                /// update instead of being added or removed.
                /// </summary>
                List<BoxCollider> boxColliders;
                
                /// <summary>
                /// Serialized, but recomputed by every SetupCollision call from octreeDepth. It is
                /// the iteration count of the leaf evaluation job.
                /// </summary>
                [SerializeField] [HideInInspector] int octreeLeafNodeCount;
                
                EvaluateOctreeLeafNodesJob   evaluateOctreeLeafNodesJob;
                /// <summary>
                /// One job per octree level. Entry i works on depth (depth - i - 1), so scheduling
                /// in array order goes from just above the leaves up to the root.
                /// </summary>
                EvaluateOctreeChildNodesJob[] evaluateOctreeChildNodesJobs;
                
                CreateOctreeColliderInstructionsJob createOctreeColliderInstructionsJob;
                SortColliderInstructionsJob         sortColliderInstructionsJob;

                /// <summary>
                /// Set true only at the end of SetupCollision and cleared as the first step of
                /// TearDownCollision.
                /// </summary>
                bool isCollisionSetUp { get; set; }

                /// <summary>
                /// Rebinds all job inputs on each call, because references such as the sculptor
                /// double buffer's active side are read at schedule time. Returns the handle of the
                /// final sort job; it must be completed before OnCollisionJobsCompleted reads the
                /// instructions.
                /// </summary>
                JobHandle ScheduleCollisionJobs(JobHandle dependency)
                {
                    JobHandle handle = dependency;
                    
                    evaluateOctreeLeafNodesJob.nodeStaticStates     = nodeStaticStates;
                    // Captures whichever side of the double buffer is active now, so a later swap
                    // does not affect this chain.
                    evaluateOctreeLeafNodesJob.nodeSculptorStates   = nodeSculptorStatesDoubleBuffer.activeBuffer;
                    evaluateOctreeLeafNodesJob.nodeDynamicStates    = volatileDynamicStateContainer;
                    evaluateOctreeLeafNodesJob.octree               = collisionOctree;
                    evaluateOctreeLeafNodesJob.gridExtents          = gridExtents;
                    evaluateOctreeLeafNodesJob.octreeLeafNodeDynamicStates = collisionOctreeDynamicState.GetLeafNodeArraySlice();
            
                    // Clear runs at once on the main thread, so any earlier chain still writing
                    // this list has to be complete before this call.
                    colliderInstructions.Clear();
                    
                    createOctreeColliderInstructionsJob.octreeStaticStates    = collisionOctree;
                    createOctreeColliderInstructionsJob.octreeDynamicStates   = collisionOctreeDynamicState;
                    createOctreeColliderInstructionsJob.edgeLength            = edgeLength;
                    createOctreeColliderInstructionsJob.gridExtents           = gridExtents;
                    // Keeps the threshold within [0, 0.9999999]: a configured value of 1.5 is
                    // passed as 0.9999999 and -0.2 as 0.
                    createOctreeColliderInstructionsJob.nodeFillThresholdForCollision = math.clamp(nodeFillThresholdForCollision, 0, 0.9999999f);
                    createOctreeColliderInstructionsJob.nodeSizeMultplier     = colliderExtraSize;
                    createOctreeColliderInstructionsJob.colliderInstructions  = colliderInstructions.AsParallelWriter();
            
                    // A deferred array takes its length when the sort job runs, so it sees every
                    // instruction appended by the preceding job rather than the length at schedule
                    // time (zero after Clear).
                    sortColliderInstructionsJob.colliderInstructions = colliderInstructions.AsDeferredJobArray();
            
                    // One iteration per leaf node in batches of 16, chained after the caller's
                    // dependency.
                    handle = evaluateOctreeLeafNodesJob.Schedule(octreeLeafNodeCount, 16, handle);
                    
                    // Each level depends on the previous handle, so a parent level only runs once
                    // its children are evaluated. For depth 3 the jobs run at depths 2, 1, then 0.
                    for (int i = 0; i < collisionOctree.depth; i++)
                    {
                        EvaluateOctreeChildNodesJob childNodesJob = evaluateOctreeChildNodesJobs[i];
                        handle = childNodesJob.Schedule(NativeOctree<OctreeNode>.NodeCountAtDepth(childNodesJob.depth), 16, handle);
                    }
                    
                    // Runs across every node in the octree, not only the leaves, after all levels
                    // are evaluated.
                    handle = createOctreeColliderInstructionsJob.Schedule(collisionOctree.nodeCount, 16, handle);
                    
                    handle = sortColliderInstructionsJob.Schedule(handle);

                    return handle;
                }

                /// <summary>
                /// Pairs instruction i with collider i up to the shorter of the two lists; any
                /// instructions beyond the pool size get no collider. Needs the pool from
                /// GenerateColliders, which is only built in play mode. Example: 5 instructions and
                /// 8 colliders enable colliders 0–4, leave colliderIndex at 4, and disable 5–7.
                /// </summary>
                void OnCollisionJobsCompleted()
                {
                    int colliderIndex = -1;
                    
                    int i = 0;
                    while (i < colliderInstructions.Length && i < boxColliders.Count)
                    {
                        BoxCollider boxCollider = boxColliders[i];
                        boxCollider.enabled = true;
                        
                        ColliderInstruction instruction = colliderInstructions[i];

                        // Assigns center or size only when it differs by more than math.EPSILON in
                        // squared distance, so colliders whose values are effectively unchanged
                        // are left untouched.
                        if (math.distancesq(boxCollider.center, instruction.center) > math.EPSILON)
                        {
                            boxCollider.center = instruction.center;
                        }
            
                        if (math.distancesq(boxCollider.size, instruction.size) > math.EPSILON)
                        {
                            boxCollider.size = instruction.size;
                        }
                        
                        i++;
                        colliderIndex++;
                    }
                    
                    // Disable unused colliders
                    for (int j = colliderIndex + 1; j < boxColliders.Count; j++)
                    {
                        boxColliders[j].enabled = false;
                    }
                }

                
                /// <summary>
                /// Idempotent while the fields are set: the child object and the collider pool are
                /// each created once and reused until TearDownCollision clears them.
                /// </summary>
                void GenerateColliders()
                {
                    if (collisionGameObject == null)
                    {
                        // DontSave keeps the object out of saved scenes, so it has to be rebuilt
                        // at runtime rather than loaded.
                        collisionGameObject = new GameObject(gameObject.name + " [Collision] (Not saved)")
                        {
                            hideFlags = HideFlags.DontSave,
                        };

                        // With worldPositionStays false the child sits at the chunk's local
                        // origin, so collider centers and sizes are in the chunk's local space.
                        collisionGameObject.transform.SetParent(transform, false);
                        collisionGameObject.layer = collisionLayer;
                    }

                    if (boxColliders == null)
                    {
                        // All pooled colliders live on the single child object. The pool size is
                        // fixed at maxColliderCount as read at creation time.
                        boxColliders = new List<BoxCollider>(maxColliderCount);
                        
                        for (int z = 0; z < maxColliderCount; z++)
                        {
                            BoxCollider collider = collisionGameObject.AddComponent<BoxCollider>();
                                        collider.enabled = false;

                            boxColliders.Add(collider);
                        }
                    }
                }

                /// <summary>
                /// Native containers are allocated only when not yet created, so repeated calls
                /// keep existing data. The per-level job array is rebuilt on every call. Pass
                /// isValidating to set up the job data without creating colliders.
                /// </summary>
                void SetupCollision(bool isValidating = false)
                {
                    octreeLeafNodeCount = NativeOctree<OctreeNode>.NodeCountAtDepth(octreeDepth);
                    // The buffer holds at least one instruction per leaf. For example,
                    // maxColliderCount 64 with 512 leaves gives a capacity of 512.
                    int colliderBufferSize = math.max(maxColliderCount, octreeLeafNodeCount);
                    
                    if (!collisionOctree.isCreated)
                    {
                        collisionOctree = new NativeOctree<OctreeNode>(octreeDepth, Allocator.Persistent);
                    }

                    if (!collisionOctreeDynamicState.isCreated)
                    {
                        collisionOctreeDynamicState = new NativeOctree<OctreeNodeDynamicState>(octreeDepth, Allocator.Persistent);
                    }

                    if (!colliderInstructions.IsCreated)
                    {
                        colliderInstructions = new NativeList<ColliderInstruction>(colliderBufferSize, Allocator.Persistent);
                    }
                    
                    // At depth 0 no level jobs exist, and the array is not allocated because the
                    // loop below does not run.
                    if (octreeDepth > 0)
                    {
                        evaluateOctreeChildNodesJobs = new EvaluateOctreeChildNodesJob[octreeDepth];
                    }
                        
                    for (int i = 0; i < collisionOctree.depth; i++)
                    {
                        // Reverses the index so the array is ordered from the deepest parent level
                        // up to the root. For depth 4, i = 0 gives 3 and i = 3 gives 0.
                        int jobBatchDepth = collisionOctree.depth - i - 1;
                        
                        evaluateOctreeChildNodesJobs[i] = new EvaluateOctreeChildNodesJob()
                        {
                            depth              = jobBatchDepth,
                            dynamicStateResults = collisionOctreeDynamicState.octreeNodes,
                            octree             = collisionOctree
                        };
                    }
                    
                    // Only generate/destroy colliders when in play mode
                    if (!isValidating && Application.IsPlaying(gameObject))
                    {
                        GenerateColliders();
                    }

                    isCollisionSetUp = true;
                }

                /// <summary>
                /// With isValidating the collision object and pooled colliders are kept, and only
                /// the native containers are disposed. Disposal is guarded by IsCreated or
                /// isCreated checks, so calling this twice is harmless.
                /// </summary>
                void TearDownCollision(bool isValidating = false)
                {
                    isCollisionSetUp = false;
                    
                    if (!isValidating)
                    {
                        if (boxColliders != null)
                        {
                            // Clearing the list only drops the references; the BoxCollider
                            // components go away with the collision object below.
                            boxColliders.Clear();
                            boxColliders = null;
                        }

                        if (collisionGameObject)
                        {
                            // Destroy is deferred and for play mode; in edit mode Unity requires
                            // DestroyImmediate.
                            if (Application.IsPlaying(gameObject))
                            {
                                Destroy(collisionGameObject);
                            }
                            else
                            {
                                DestroyImmediate(collisionGameObject);
                            }

                            collisionGameObject = null;
                        }
                    }

                    if (colliderInstructions.IsCreated)
                    {
                        colliderInstructions.Dispose();
                    }
                    
                    if (collisionOctreeDynamicState.isCreated)
                    {
                        collisionOctreeDynamicState.Dispose();
                    }
                    
                    if (collisionOctree.isCreated)
                    {
                        collisionOctree.Dispose();
                    }
                }
            #endregion
            
            /// <summary>
            /// Does nothing if already baked; call Unbake first to bake again with new data.
            /// </summary>
            public void Bake()
            {
                if (isBaked)
                {
                    return;
                }
                
                CreateStaticMesh();
                
                isBaked = true;
            }

            /// <summary>
            /// Removes the MeshFilter and MeshRenderer components themselves, not just their mesh,
            /// so a later Bake creates fresh ones.
            /// </summary>
            public void Unbake()
            {
                if (!isBaked)
                {
                    return;
                }

                if (gameObject.TryGetComponent(out MeshFilter meshFilter))
                {
                    DestroyImmediate(meshFilter);
                }

                if (gameObject.TryGetComponent(out MeshRenderer meshRenderer))
                {
                    DestroyImmediate(meshRenderer);
                }

                bakedStaticMesh = null;
                isBaked         = false;
            }

            /// <summary>
            /// Returns false when there is no MeshRenderer. Otherwise it enables or disables the
            /// renderer to match ShouldShowStaticMesh and returns that decision.
            /// </summary>
            bool ToggleStaticMesh(Camera camera)
            {
                if (!gameObject.TryGetComponent(out MeshRenderer meshRenderer))
                {
                    return false;
                }
                
                bool shouldShowStaticMesh = ShouldShowStaticMesh(camera);

                meshRenderer.enabled = shouldShowStaticMesh;
                
                return shouldShowStaticMesh;
            }

            /// <summary>
            /// The static mesh is hidden whenever the chunk is unbaked, melting, driven by live
            /// sculptors, in a snapshot, or too close to the camera.
            /// </summary>
            bool ShouldShowStaticMesh(Camera camera)
            {
                if (!isBaked)
                {
                    return false;
                }
                
                if (hasSomeMelting || liveSculptors)
                {
                    return false;
                }

                if (currentSnapshotType != SnapshotType.None)
                {
                    return false;
                }

                // Compares squared values to avoid a square root. With staticMeshDistance 20, any
                // camera within 20 units of the bounds (400 squared) keeps the live visuals.
                // SqrDistance is 0 inside the bounds, so a camera inside never sees the static
                // mesh.
                if (worldBounds.SqrDistance(camera.transform.position) < staticMeshDistance * staticMeshDistance)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Refreshes the instance data and index buffers first, so each level bake reads the
            /// current instance selection.
            /// </summary>
            void CreateStaticMesh()
            {
                // The flag is saved and restored around ComputeInstanceData, so its value after
                // baking equals its value before.
                bool previousInstanceFrustumCulling = instanceFrustumCulling;
                
                ComputeInstanceData(new Camera());
                
                instanceFrustumCulling = previousInstanceFrustumCulling;
                
                // Simple
                Mesh simpleMeshLevel = CreateStaticMeshForLevel(
                    simpleInstanceMesh, 
                    simpleInstanceDataIndexBuffer, 
                    simpleInstanceMeshArgsBuffer);
                
                // Static
                Mesh staticMeshLevel = CreateStaticMeshForLevel(
                    staticInstanceMesh, 
                    staticInstanceDataIndexBuffer, 
                    staticInstanceMeshArgsBuffer);

                // Melted
                Mesh meltedMeshLevel = CreateStaticMeshForLevel(
                    meltedInstanceMesh, 
                    meltedInstanceDataIndexBuffer, 
                    meltedInstanceMeshArgsBuffer);

                // The order is simple, static, then melted. Levels with no instances contribute an
                // empty Mesh, so there are always three entries.
                CombineInstance[] combine = new CombineInstance[]
                {
                    new CombineInstance() {mesh = simpleMeshLevel},
                    new CombineInstance() {mesh = staticMeshLevel},
                    new CombineInstance() {mesh = meltedMeshLevel}
                };

                Mesh combinedMesh = new Mesh();

                // If combining with the default index format throws ArgumentException, the mesh
                // switches to 32-bit indices and combines again; a second failure propagates to
                // the caller.
                try
                {
                    combinedMesh.CombineMeshes(combine, true, false);
                }
                catch (ArgumentException)
                {
                    combinedMesh.indexFormat = IndexFormat.UInt32;
                    combinedMesh.CombineMeshes(combine, true, false);
                }

                // The combined mesh holds its own copy of the data, so the three per-level meshes
                // can be destroyed.
                foreach (CombineInstance levelMesh in combine)
                {
                    SedimentUtil.DestroyObjectAppropriately(levelMesh.mesh);
                }

                bakedStaticMesh = combinedMesh;

                // An existing MeshFilter is reused, so rebaking replaces its shared mesh instead
                // of adding a component.
                MeshFilter meshFilter = gameObject.GetComponent<MeshFilter>();

                if (meshFilter == null)
                {
                    meshFilter = gameObject.AddComponent<MeshFilter>();
                }

                meshFilter.sharedMesh = combinedMesh;

                // The renderer is created disabled; ToggleStaticMesh turns it on. An existing
                // renderer keeps its current material and shadow settings.
                if (gameObject.GetComponent<MeshRenderer>() == null)
                {
                    MeshRenderer meshRenderer = gameObject.AddComponent<MeshRenderer>();
                    
                    meshRenderer.enabled              = false;
                    meshRenderer.shadowCastingMode    = shadowCastingMode;
                    meshRenderer.material             = SedimentSettings.instance.sedimentChunkStaticMeshMaterial;
                }
            }
            
            /// <summary>
            /// Expands every instance of one level into world-ready triangles on the GPU. It
            /// uploads the instance mesh's vertices, normals, UV0 and indices, dispatches kernel 0
            /// to append triangles, then reads them back into an unwelded Mesh. The index and args
            /// buffers passed in are only read; the temporary buffers and the shader copy are
            /// released here.
            /// </summary>
            Mesh CreateStaticMeshForLevel(
                Mesh instanceMesh,
                ComputeBuffer indiciesBuffer,
                ComputeBuffer meshArgsBuffer)
            {
                // Get instance count on this level of detail
                uint[] commandData = new uint[4];
                // GetData is a synchronous GPU readback. In the indirect args layout, element 1 is
                // the instance count.
                meshArgsBuffer.GetData(commandData);
                int levelCount = (int)commandData[1];
                
                // An empty Mesh, not null, so CombineMeshes and the caller's destroy loop still
                // get a valid object.
                if (levelCount == 0)
                {
                    return new Mesh();
                }
                
                int vertexCount    = instanceMesh.vertexCount;
                int indicesCount   = (int)instanceMesh.GetIndexCount(0);
                
                // Strides: 12 bytes for a float3 position or normal, 16 for the float4 UV0, and 4
                // for an int index.
                ComputeBuffer meshVertexBuffer = new ComputeBuffer(vertexCount, 12);
                ComputeBuffer meshNormalBuffer = new ComputeBuffer(vertexCount, 12);
                ComputeBuffer meshUV0Buffer    = new ComputeBuffer(vertexCount, 16);
                ComputeBuffer meshIndexBuffer  = new ComputeBuffer(indicesCount, 4);
                
                // Only submesh 0 is read; the index count and topology also come from submesh 0.
                using (Mesh.MeshDataArray readOnlyMesh = Mesh.AcquireReadOnlyMeshData(instanceMesh))
                {
                    Mesh.MeshData data = readOnlyMesh[0];

                    using (NativeArray<Vector3> verticesArray = new NativeArray<Vector3>(vertexCount, Allocator.Temp))
                    {
                        data.GetVertices(verticesArray);
                        meshVertexBuffer.SetData(verticesArray);
                    }
                    
                    using (NativeArray<Vector3> normalsArray = new NativeArray<Vector3>(vertexCount, Allocator.Temp))
                    {
                        data.GetNormals(normalsArray);
                        meshNormalBuffer.SetData(normalsArray);
                    }
                    
                    using (NativeArray<Vector4> uv0Array = new NativeArray<Vector4>(vertexCount, Allocator.Temp))
                    {
                        data.GetUVs(0, uv0Array);
                        meshUV0Buffer.SetData(uv0Array);
                    }
                    
                    using (NativeArray<int> indexArray = new NativeArray<int>(indicesCount, Allocator.Temp))
                    {
                        data.GetIndices(indexArray, 0);
                        meshIndexBuffer.SetData(indexArray);
                    }
                }

                // A separate copy is bound and dispatched, so the loaded resource itself never
                // gets these bindings. The copy is destroyed at the end.
                ComputeShader bakeMeshShader = Instantiate(Resources.Load<ComputeShader>("SedimentChunkBakeStaticMesh"));

                // Upper bound for the append buffer. For example, a 36-index instance mesh has 12
                // triangles, and 50 instances give 600. The division by 3 happens before the
                // multiply.
                int bakedTriangleCount = indicesCount / 3 * levelCount;
                
                // Stride of 24 floats: three positions (9) + three normals (9) + three UVs (6).
                // GeneratedTriangle must match this 96-byte layout for the readback below.
                ComputeBuffer bakedMeshTriangleBuffer = new ComputeBuffer(
                    bakedTriangleCount,
                    sizeof(float) * 3 * 8,
                    ComputeBufferType.Append);
                // Resets the append counter, so the count read back later covers only this
                // dispatch.
                bakedMeshTriangleBuffer.SetCounterValue(0);

                // Dispatch
                bakeMeshShader.GetKernelThreadGroupSizes(0, out uint threadGroupSize, out _, out _);
                // This is a group count. For example, 600 triangles with a group size of 64 give
                // ceil(9.375) = 10 groups, or 640 threads; _MaxTriangleCount passes the 600
                // capacity to the shader.
                int threadCount = (int)math.ceil((float)bakedTriangleCount / threadGroupSize);
                
                bakeMeshShader.SetInt("_MaxTriangleCount", bakedTriangleCount);

                bakeMeshShader.SetBuffer(0, "_InstanceDataIndexBuffer", indiciesBuffer);
                bakeMeshShader.SetBuffer(0, "_InstanceDataBuffer", instanceDataBuffer);
                bakeMeshShader.SetBuffer(0, "_FragmentTransformsBuffer", fragmentTransformsBuffer);
                bakeMeshShader.SetBuffer(0, "_FragmentTransformsBeforeSmoothingBuffer", fragmentTransformsBeforeSmoothingBuffer);

                bakeMeshShader.SetInt("_InstanceMeshVertexCount", vertexCount);
                bakeMeshShader.SetInt("_InstanceMeshIndexCount", indicesCount);
                bakeMeshShader.SetInt("_InstanceMeshTriangleCount", indicesCount / 3);
                bakeMeshShader.SetInt("_InstanceMeshFragmentCount", meshFragmentCount);
                
                bakeMeshShader.SetBuffer(0, "_InstanceMeshVertexBuffer", meshVertexBuffer);
                bakeMeshShader.SetBuffer(0, "_InstanceMeshNormalBuffer", meshNormalBuffer);
                bakeMeshShader.SetBuffer(0, "_InstanceMeshUV0Buffer", meshUV0Buffer);
                bakeMeshShader.SetBuffer(0, "_InstanceMeshIndexBuffer", meshIndexBuffer);

                bakeMeshShader.SetBuffer(0, "_BakedMeshTriangleBuffer", bakedMeshTriangleBuffer);

                // Passed as an int flag, 1 or 0, depending on whether a glow axis Transform is
                // assigned.
                bakeMeshShader.SetInt("_HasMeltGlowAxis", meltGlowAxis != null ? 1 : 0);
                
                bakeMeshShader.SetTexture(0, "_DataTexture", fillDataTexture);
                bakeMeshShader.SetTexture(0, "_StyleDataTexture", styleDataTexture);

                bakeMeshShader.SetFloat("_EdgeLength", edgeLength);
                bakeMeshShader.SetVector("_GridExtent", (Vector3)new float3(gridExtents));
                bakeMeshShader.SetFloat("_SdfDistanceScale", sdfDistanceScale);
                
                // Glow gradient
                if (gradientController)
                {
                    // Only set when a gradient controller is assigned; otherwise the shader copy
                    // keeps whatever value it already has.
                    bakeMeshShader.SetVector("_PackedGlowGradient", (Vector4)PackGlowGradient(gradientController));
                }
                
                bakeMeshShader.Dispatch(0, threadCount, 1, 1);
                
                // Get triangle count
                ComputeBuffer triangleCountBuffer = new ComputeBuffer(1, 4, ComputeBufferType.Raw);
                // Copies the append counter into a raw buffer so the number of triangles actually
                // written can be read back.
                ComputeBuffer.CopyCount(bakedMeshTriangleBuffer, triangleCountBuffer, 0);

                int[] triangleCountArray = new int[1];
                triangleCountBuffer.GetData(triangleCountArray);

                int sedimentMeshTriangleCount     = triangleCountArray[0];
                int sedimentMeshVertexIndiciesCount = sedimentMeshTriangleCount * 3;
                
                // Arrage in vertex buffer
                bakedStaticMesh = new Mesh();

                // Mesh uses 16-bit indicies by default. Switch to 32-bit indicies only if the vertex count overflows
                if (sedimentMeshVertexIndiciesCount > ushort.MaxValue)
                {
                    // Every triangle has three unshared vertices, so the vertex count equals the
                    // index count. For example, 21,846 triangles give 65,538 indices, which
                    // exceeds 65,535.
                    bakedStaticMesh.indexFormat = IndexFormat.UInt32;
                }
                
                // With zero triangles appended, the mesh stays empty.
                if (sedimentMeshVertexIndiciesCount > 0)
                {
                    // Reads only the appended count, not the whole capacity of the append buffer.
                    GeneratedTriangle[] triangleArray = new GeneratedTriangle[sedimentMeshTriangleCount];
                    bakedMeshTriangleBuffer.GetData(triangleArray);

                    Vector3[] sedimentMeshVertexArray       = new Vector3[sedimentMeshVertexIndiciesCount];
                    Vector3[] sedimentMeshVertexNormalArray = new Vector3[sedimentMeshVertexIndiciesCount];
                    Vector2[] sedimentMeshVertexUV0Array    = new Vector2[sedimentMeshVertexIndiciesCount];

                    // Triangle i fills slots 3i, 3i+1 and 3i+2. Vertices are never welded, so each
                    // triangle keeps its own normals and UVs.
                    for (int i = 0; i < sedimentMeshTriangleCount; i++)
                    {
                        sedimentMeshVertexArray[i * 3]             = triangleArray[i].vertexA;
                        sedimentMeshVertexArray[i * 3 + 1]         = triangleArray[i].vertexB;
                        sedimentMeshVertexArray[i * 3 + 2]         = triangleArray[i].vertexC;

                        sedimentMeshVertexNormalArray[i * 3]     = triangleArray[i].normalA;
                        sedimentMeshVertexNormalArray[i * 3 + 1] = triangleArray[i].normalB;
                        sedimentMeshVertexNormalArray[i * 3 + 2] = triangleArray[i].normalC;

                        sedimentMeshVertexUV0Array[i * 3]         = triangleArray[i].uv0A;
                        sedimentMeshVertexUV0Array[i * 3 + 1]     = triangleArray[i].uv0B;
                        sedimentMeshVertexUV0Array[i * 3 + 2]     = triangleArray[i].uv0C;
                    }
                    
                    bakedStaticMesh.SetVertices(sedimentMeshVertexArray);
                    bakedStaticMesh.SetNormals(sedimentMeshVertexNormalArray);
                    bakedStaticMesh.SetUVs(0, sedimentMeshVertexUV0Array);
                    // The indices are just 0..n-1 because the vertices are already in triangle
                    // order; the topology is copied from the instance mesh.
                    bakedStaticMesh.SetIndices(Enumerable.Range(0, sedimentMeshVertexIndiciesCount).ToArray(), instanceMesh.GetTopology(0), 0);
                }
                
                // Releases only the GPU buffers and shader copy created in this method.
                meshVertexBuffer.Release();
                meshNormalBuffer.Release();
                meshUV0Buffer.Release();
                meshIndexBuffer.Release();
                bakedMeshTriangleBuffer.Release();
                triangleCountBuffer.Release();
                SedimentUtil.DestroyObjectAppropriately(bakeMeshShader);

                return bakedStaticMesh;
            }
        #endregion
        
        #region Debug

            [HideInInspector]
            public Mesh     debugInstanceMesh;
            [HideInInspector]
            public Material debugInstanceMaterial;
            
            [HideInInspector]
            [Tooltip("Change to generate other randomisations than the default. Doesn't really mean anything except that each value will generate a different scale randomisation.")]
            public              uint scaleRandomisationSeed;
            
            [Tooltip("This allows toggling of the debug rendering of sediment chunks to evaluate the proper visuals")]
            [HideInInspector]
            public bool enableDebugRendering;
            
            /// <summary>
            /// Used only for the debug rendering path toggled by enableDebugRendering.
            /// </summary>
            ComputeBuffer                  debugInstanceTransformsBuffer;
            MaterialPropertyBlock          debugMaterialProps;
            NativeArray<float4x4>          debugInstanceTransformsArray;
            CameraDrawCallback             debugRenderCallback;
        #endregion
        
        #region Queries

            QueryRegionFillJob queryRegionFillJob;
            
            [Tooltip("Should this chunk query itself after each update so something else can query this specific chunk's fill etc?")]
            [SerializeField]
            internal bool querySelfDuringUpdate;
            
            /// <summary>
            /// Result storage for the self query that runs after each update when
            /// querySelfDuringUpdate is set.
            /// </summary>
            QueryJobResultContainers selfQueryJobResultContainers;
            QueryRegionFillJob       selfQueryRegionFillJob;
        #endregion
        
        #region Compute Pools

            /// <summary>
            /// Static, so every SedimentChunk shares these shader references and pools.
            /// </summary>
            static ComputeShader                s_SedimentChunkProcessTextureCs;
            static ObjectPool<ComputeShader>    s_SedimentChunkProcessTextureComputePool;
            static ComputeShader                s_SedimentChunkTransformsCs;
            static ObjectPool<ComputeShader>    s_SedimentChunkTransformsComputePool;
            static ComputeShader                s_SedimentChunkFragmentTransformsCs;
            static ObjectPool<ComputeShader>    s_SedimentChunkFragmentTransformsComputePool;
        #endregion
        
        #region Chunk Visuals Setup

            [HideInInspector]
            public Mesh    instanceMesh;
            [HideInInspector]
            public Material    instanceMaterial;

            public SedimentChunkMeshData overrideMeshData;
            
            public Material overrideMaterial;
            
            public uint seed;

            public bool mirrorX;
            public bool mirrorY;
            public bool mirrorZ;
            
            [Range(0, 1)]
            public float asymmetry;
            
            public bool disableDrawing;
            
            public bool useCustomColor;
            
            public bool enableMeltGlowDistanceOverride;

            /// <summary>
            /// When assigned, baking packs its gradient into _PackedGlowGradient for the bake
            /// shader.
            /// </summary>
            public SedimentChunkGradientController gradientController;

            [Min(0.15f)]
            public Transform meltGlowAxis;
            
            public int meshScalesetOverride;

            public bool enableMeshScalesetOverride;

            public float bevelSizeOverride;

            public bool enableBevelSizeOverride;

            public DepthBaker depthBaker;

            public MeshRenderer[] realityMeltingObjects;
            
            public SkinnedMeshRenderer[] realityMeltingSkinnedMeshes;

            public bool previewRealityMelting;
            
            public bool forceRevealRealityMelting;

            public bool enableRealityMeltScaleOverride;
            
            public bool disableRealityMeltAlphaMask;

            public bool invertRealityMelt;

            #region Visuals Setup

                bool rendererReady;
                
                int simpleMeshDepth;
                int staticMeshDepth;
                int meltedMeshDepth;
                
                Mesh simpleInstanceMesh;
                Mesh staticInstanceMesh;
                Mesh meltedInstanceMesh;
                
                SedimentChunkMeshData           selectedInstanceMeshData;
                SedimentChunkMeshData.ScaleData selectedScaleMeshData;
                Material                        selectedInstanceMaterial;
                
                Vector3 meshSize;
                float   averageMeshScale;
                float   averageTransformLossyScale;
                int     scaleInverted;
            #endregion
        #endregion
        
        #region Buffers
            /// <summary>
            /// Read by the bake shader together with the fragment transform buffers below, so these
            /// must be filled before CreateStaticMeshForLevel runs.
            /// </summary>
            ComputeBuffer instanceDataBuffer;
            
            ComputeBuffer simpleInstanceDataIndexBuffer;
            ComputeBuffer staticInstanceDataIndexBuffer;
            ComputeBuffer meltedInstanceDataIndexBuffer;
            
            ComputeBuffer fragmentTransformsBuffer;
            ComputeBuffer fragmentTransformsBeforeSmoothingBuffer;
            ComputeBuffer meshPivotsBuffer;
            ComputeBuffer meshSizesBuffer;
            ComputeBuffer meshOrientationsBuffer;
            ComputeBuffer meshStripesBuffer;
            ComputeBuffer meshParentIndiciesBuffer;
            ComputeBuffer meshDepthsBuffer;
        #endregion
        
        #region Materials
            MaterialPropertyBlock visualsMaterialProps;
        #endregion
        
        #region Source Fill Data
            Texture3D sourceFillDataTexture;
            
            RenderTexture    fillDataProcessXYTexture;
            RenderTexture    fillDataProcessZWTexture;
            /// <summary>
            /// Bound to the bake shader as _DataTexture.
            /// </summary>
            RenderTexture    fillDataTexture;
            /// <summary>
            /// Bound to the bake shader as _StyleDataTexture.
            /// </summary>
            Texture3D        styleDataTexture;
            Texture3D        noiseTexture;
            ComputeShader processFillDataTextureCompute;
            Vector3Int    processFillDataTextureComputeThreadGroups;

            int propagationSteps;
            int propagationStep;
            
            FillDataTextureState fillDataTextureState;
            
            Matrix4x4     localToDataMatrix;
        #endregion
        
        #region Reality Melting

            MaterialPropertyBlock realityProperties;
            int[] realityObjectSharedMaterialCounts;
            int[] realitySkinnedMeshesSharedMaterialCounts;
        #endregion
        
        #region Compute
            ComputeShader                                      transformsCompute;
            ComputeShader                                      fragmentTransformsCompute;
            /// <summary>
            /// Indirect args for each level. The baking code reads element 1 as that level's
            /// instance count.
            /// </summary>
            ComputeBuffer                                      simpleInstanceMeshArgsBuffer;
            ComputeBuffer                                      staticInstanceMeshArgsBuffer;
            ComputeBuffer                                      meltedInstanceMeshArgsBuffer;
        #endregion
        
        #region Reserved State
            int         renderLayer;
            int         instanceCount;
            /// <summary>
            /// Passed to the bake shader as _InstanceMeshFragmentCount.
            /// </summary>
            int         meshFragmentCount;
            int         fragmentCount;
            
            bool        hasRealityMeltingMeshes;
            bool        hasRealityMeltingSkinnedMeshes;

            float       lastPropagateTime;
            float       elapsedSinceLastPropagate;

            bool        computeRunRequired;
        #endregion
        
        #region Constants
            /// <summary>
            /// Passed to the bake shader as _SdfDistanceScale.
            /// </summary>
            public const float sdfDistanceScale = 8.0f;
            const       float maxMeltFractureDistance = 1.0f;
            const       float defaultRealityMeltScale = 1.0f;
        #endregion
        
        #region Jobs

            #region Texture Jobs

                ResetDataTexturesJob           resetDataTexturesJob;
                UpdateDataTexturesJob          updateDataTexturesJob;
                UpdateSourceFillDataTextureJob updateSourceFillDataTextureJob;
            #endregion
            
            CameraDrawCallback renderVisualsCallback;

            ApplySculptorsJob applySculptorsJob;
            
            NativeParallelMultiHashMap<int, SculptorInfo> sculptorHierarchy;
            
            List<SedimentChunkSculptor> allChunkSculptors;
        #endregion
        
        #region Snapshots

            /// <summary>
            /// Static, so it is shared by every chunk.
            /// </summary>
            public static SnapshotStateData DefaultSnapshotState;
            
            public SnapshotStateData postInteractionSnapshot;
            
            NativeParallelMultiHashMap<int, SculptorInfo> currentSnapshotSculptors;
        #endregion
        
        #region Regrowth

            public bool canRegrow;
            public bool allowRefillFromEmpty;
        #endregion
        
        #region Light Testing

            [Tooltip("Should this chunk raycast into the scene to check whether melt lights are obstructed by other collision?")]
            public bool testLightsForObstruction;
            
            /// <summary>
            /// While true, ShouldShowStaticMesh keeps the baked static mesh hidden.
            /// </summary>
            public bool liveSculptors;
            
            int pendingSpotlightsListIndex;
            NativeListDoubleBuffer<SedimentCastSpotlightInfo> freezeSpotlightsDoubleBuffer;
            
            NativeArray<RaycastCommand> raycastCommands;
            NativeArray<RaycastHit> raycastResults;
            
            JobHandle updateJobHandle;
            
            bool jobsStarted;
            
            NativeList<FillChangeInfo>  fillChanges;
            NativeList<StateChangeInfo> stateChanges;
            
            BuildSurfaceHullJob      buildSurfaceHullJob;
            ResetRaycastCommandsJob  resetRaycastCommandsJob;
            BuildRaycastCommandsJob  buildRaycastCommandsJob;
            UpdateFillAmountsJob     updateFillAmountsJob;

        #endregion

        #region Particles

            static ParticleSystem instantiatedDefaultMeltParticles;
            static ParticleSystem instantiatedDefaultFreezeParticles;

            [Tooltip("Supports referencing prefabs or ParticleSystems in the scene. If a prefab is referenced, an instance will be spawned. This reference supports local simulation space for spawned prefabs, and local and world simulation space for referenced particle systems." +
                     "Remember to set the ParticleSystem not to autoplay!")]
            [FormerlySerializedAs("meltParticles")]
            [Header("Melt Particles")]
            public ParticleSystem overrideMeltParticles;
            
            [Header("Freeze Particles")]
            [Tooltip(
                "Supports referencing prefabs or ParticleSystems in the scene. If a prefab is referenced, an instance will be spawned. This reference supports local simulation space for spawned prefabs, and local and world simulation space for referenced particle systems." +
                "Remember to set the ParticleSystem not to autoplay!")]
            public ParticleSystem overrideFreezeParticles;

            ParticleSystem instantiatedMeltParticles;
            ParticleSystem instantiatedFreezeParticles;

            Unity.Mathematics.Random emitPositionRandomiser;
            
            NativeArray<float> meltParticleFillTrackers;
            
            NativeList<EmitParticleInstruction>           emitMeltParticleInstructions;
            NativeList<ParticleSystem.EmitParams> emitFreezeParticleInstructions;
            
            UpdateMeltParticleEmitCooldownsJob updateMeltParticleEmitCooldownsJob;
            UpdateFreezeParticlesEmissionJob   updateFreezeParticlesEmissionJob;
        #endregion
        
        #region Fracturing

            [Range(0,1)]
            public float initialSpinStyle;
            
            [Range(0,1)]
            public float initialScaleStyle;
            
            [Range(0,1)]
            public float initialShrinkStyle;

            
            public bool enableGlowCooldownTimeOverride;
            
            public bool enableFractureCooldownTimeOverride;
            
            public bool enableRegrowGlowCooldownTimeOverride;
            
            /// <summary>
            /// CreateStaticMesh saves and restores this value, so baking leaves it unchanged.
            /// </summary>
            [Tooltip("Cull individual instances inside the chunk")]
            public bool instanceFrustumCulling;
        #endregion

        #region Disable Melting

            public bool unmeltable;

            public bool limitMeshDetail;
        #endregion

        #region Octree
            NativeArray<NodeStaticState>                nodeStaticStates;
            /// <summary>
            /// The collision leaf job reads whichever buffer is active when ScheduleCollisionJobs
            /// runs.
            /// </summary>
            NativeArrayDoubleBuffer<NodeSculptorState>   nodeSculptorStatesDoubleBuffer;
            int activeDynamicStateIndex;

            float elapsedSinceLastGlowUpdate;

            NativeList<int> surfaceHullNodeIndicesList;
        #endregion
        
        #region Refresh Jobs
        
            RefreshStaticStatesJob  refreshStaticStatesJob;
            RefreshDynamicStatesJob refreshDynamicStatesJob;
        #endregion
    }
}

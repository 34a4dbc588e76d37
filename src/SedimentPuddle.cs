using DelaunatorSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Jobs;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Burst;
using Unity.Mathematics;

namespace Brivatia
{
    /// <summary>
    /// ExecuteAlways makes the component run in edit mode as well as play mode, which is why
    /// OnEnable, OnDisable, SetToSnapshot and TransformChanged all branch on whether the
    /// application is playing. TransformChanged implements ITransformChangeListener.
    /// </summary>
    [RequireComponent(typeof(TransformChangeDetector))]
    [AddComponentMenu("Sediment/Liquid Sediment Puddle")]
    [ExecuteAlways]
    public class SedimentPuddle : MonoBehaviour, ITransformChangeListener
    {
        #region Topology

        /// <summary>
        /// Serializable so it can be edited inline in the inspector. It holds only a root object;
        /// the active sculptor components under that root shape the puddle's initial fill when this
        /// snapshot is selected.
        /// </summary>
        [Serializable]
        public class SnapshotStateData
        {
            [Tooltip("Reference a set of sculptors here that will be applied to this snapshot")]
            public GameObject sculptorHierarchy;
        }

        /// <summary>
        /// Default has no backing data, so currentSnapshot returns null for it and nodes start from
        /// startFilled alone, with no sculpting applied.
        /// </summary>
        public enum SnapshotType
        {
            Default, PostInteraction
        }

        public SnapshotType currentSnapshotType { get; private set; }
        /// <summary>
        /// Maps the selected type to its data. Only PostInteraction has a field, so any other value
        /// yields null and UpdateSnapshotSculptorHierarchy leaves the sculptor list empty.
        /// </summary>
        SnapshotStateData currentSnapshot
        {
            get
            {
                if (currentSnapshotType == SnapshotType.PostInteraction) return postInteractionSnapshot;
                return null;
            }
        }
        [Header("Snapshots")]
        public SnapshotStateData postInteractionSnapshot;
        /// <summary>
        /// Flattened, job-readable copy of the active sculptors, read by
        /// InitialiseDynamicStatesJob. It has to be created by OnEnableSnapshot before
        /// UpdateSnapshotSculptorHierarchy can fill it.
        /// </summary>
        NativeList<SculptorInfo> currentSnapshotSculptors;
        
        void OnEnableSnapshot()
        {
            // Disposing first lets OnValidate call this again on a live puddle without leaking the
            // previous list.
            if (currentSnapshotSculptors.IsCreated) currentSnapshotSculptors.Dispose();
            currentSnapshotSculptors = new NativeList<SculptorInfo>(4, Allocator.Persistent);
        }

        void OnDisableSnapshot()
        {
            if (currentSnapshotSculptors.IsCreated) currentSnapshotSculptors.Dispose();
        }

        /// <summary>
        /// Static scratch list shared by every puddle so that a refresh does not allocate. It is
        /// cleared before each use, so it only holds meaningful data during a single call.
        /// </summary>
        static List<SedimentPuddleSculptor> findSculptorsResults = new List<SedimentPuddleSculptor>(8);
        void UpdateSnapshotSculptorHierarchy()
        {
            // Returns early when the list has not been allocated yet, for example when OnEnable
            // stopped before OnEnableSnapshot because no triangulation was available.
            if (!currentSnapshotSculptors.IsCreated) return;

            currentSnapshotSculptors.Clear();
            if (currentSnapshot != null && currentSnapshot.sculptorHierarchy != null)
            {
                findSculptorsResults.Clear();
                // Passing false excludes inactive children. The isActiveAndEnabled check below
                // also drops disabled components that sit on active objects.
                currentSnapshot.sculptorHierarchy.GetComponentsInChildren(false, findSculptorsResults);
                // Order matters because InitialiseDynamicStatesJob combines sculptors one after
                // another, so the hierarchy order decides the result. Sibling indices are only
                // meaningful within one parent, so sculptors at different depths can compare as
                // equal.
                findSculptorsResults.Sort((a, b) => { return a.transform.GetSiblingIndex() - b.transform.GetSiblingIndex(); });
                foreach (var c in findSculptorsResults)
                {
                    if (!c.isActiveAndEnabled) continue;
                    // The transform composes puddle-local to world with world to sculptor-local.
                    // The job can then move a puddle-local node position into sculptor space with
                    // a single matrix multiply.
                    currentSnapshotSculptors.Add(new SculptorInfo
                    {
                        operation = c.operation,
                        shape = c.shape,
                        puddleToSculptorSpaceTransform = c.transform.worldToLocalMatrix * transform.localToWorldMatrix,
                        extents = (float3)c.boxBounds.extents,
                        radius = c.sphereRadius
                    });
                }
            }
        }

        /// <summary>
        /// Acts only when the type actually changes. In play mode it flags dynamic states and
        /// renderer data, so the rebuild happens in the next ScheduleSimulationUpdateJobs. In edit
        /// mode it calls RefreshSculptors, which completes the jobs synchronously.
        /// </summary>
        public void SetToSnapshot(SnapshotType snapshotType)
        {
            bool snapshotTypeChanged = snapshotType != currentSnapshotType;

            // Stored before the branch so that the new type is already in place when
            // UpdateSnapshotSculptorHierarchy reads currentSnapshot.
            currentSnapshotType = snapshotType;

            if (snapshotTypeChanged)
            {
                if (Application.isPlaying)
                {
                    UpdateSnapshotSculptorHierarchy();
                    MarkDynamicStatesForRefresh();
                    MarkRendererDataForUpdate();
                    return;
                }
                RefreshSculptors();
            }
        }

        /// <summary>
        /// Adapter that exposes a float2 as the double-based IPoint Delaunator consumes. The
        /// setters narrow back to float, so values keep only float precision.
        /// </summary>
        private class DPoint2 : IPoint
        {
            public float2 p;
            public DPoint2(float2 p) { this.p = p; }
            public double X { get => p.x; set => p.x = (float)value; }
            public double Y { get => p.y; set => p.y = (float)value; }

            /// <summary>
            /// The implicit conversion lets TriangulateSurfaceMesh assign p.xz directly into a
            /// DPoint2 array.
            /// </summary>
            public static implicit operator DPoint2(float2 p) { return new DPoint2(p); }
        }

        [Header("Boundary")]
        public float2[] polygonVertices = CreateDefaultPolygonVertices();

        [Header("Points")]
        [Delayed]
        [Min(0.05f)]
        public float minDistanceBetweenPoints = 1f;
        [Min(1f)]
        public uint randomSeed = 1u;

        [Header("Surface Projection")]
        [Tooltip("Should the puddle project on to the closest surface?")]
        public bool projectToSurface;
        /// <summary>
        /// Layers the projection raycasts can hit.
        /// </summary>
        public LayerMask surfaceProjectionLayerMask = -1;
        /// <summary>
        /// Culling mask for the depth capture; UpdateDepthCapture also removes the Sediment render
        /// layer from it.
        /// </summary>
        public LayerMask surfaceProjectionDepthRenderMask = -1;
        /// <summary>
        /// Ray length for projection. A vertex whose ray misses is still moved this far down, e.g.
        /// 20 units with the default value.
        /// </summary>
        public float maxProjectToSurfaceDistance = 20f;

        /// <summary>
        /// Topology pipeline state. pointCloud produces candidate points, pointsInsidePolygon keeps
        /// those inside the boundary, verticesNativeArray holds interior points followed by
        /// boundary vertices as local 3D positions, and triangulation is the Delaunay result over
        /// them.
        /// </summary>
        PointCloud2DGrid pointCloud;
        NativeArray<float2> polygonNativeArray;
        NativeArray<float2> pointsInsidePolygon;
        Delaunator triangulation;
        List<ITriangle> triangulationTriangles;
        /// <summary>
        /// Number of half-edge slots after filtering: three per Delaunay triangle, removed
        /// triangles included. It is also the surface mesh vertex count, because every triangle
        /// corner gets its own unshared vertex.
        /// </summary>
        int filteredSplitVertexCount;
        NativeArray<float3> verticesNativeArray;
        /// <summary>
        /// For each node, a half-edge that ends at that node and is used as the starting point of a
        /// walk around it, or -1 when no kept triangle touches the node. It is sized to the slot
        /// count, which is larger than the node count.
        /// </summary>
        NativeArray<int> pointIdToHalfEdgeIdNativeArray;
        /// <summary>
        /// For each half-edge slot, the node index where that half-edge starts (a filtered copy of
        /// Delaunator's Triangles array), with -1 in all three slots of a removed triangle.
        /// </summary>
        NativeArray<int> triangulationHalfEdges;
        /// <summary>
        /// Filtered copy of Delaunator's Halfedges: the opposite half-edge in the neighbouring
        /// triangle, or -1 on the hull, inside a removed triangle, or where the neighbour was
        /// removed.
        /// </summary>
        NativeArray<int> triangulationAdjacentHalfEdges;
        BuildRaycastCommandsListJob buildRaycastCommandsListJob;
        InterpretRaycastResultsJob interpretRaycastResultsJob;

        /// <summary>
        /// Interior points plus boundary vertices, which is the length of verticesNativeArray when
        /// it is not restored from baked data. For example, 40 interior points and a 5-vertex
        /// polygon give 45.
        /// </summary>
        public int vertexCount
        {
            get
            {
                return pointsInsidePolygon.Length + polygonVertices.Length;
            }
        }

        /// <summary>
        /// Node count taken from the triangulation. Every per-node simulation array is sized from
        /// this, and it reads 0 until TriangulateSurfaceMesh succeeds.
        /// </summary>
        public int simulationNodeCount
        {
            get
            {
                if (triangulation == null) return 0;
                return (triangulation.Points.Length);
            }
        }

        /// <summary>
        /// True when at least one triangle exists. OnEnable stops after topology and OnValidate
        /// skips its rebuild when this is false, so the later systems never set up on an empty
        /// triangulation.
        /// </summary>
        public bool isTriangulationAvailable
        {
            get
            {
                return triangulation != null && triangulation.Triangles != null && triangulation.Triangles.Length >= 3;
            }
        }

        /// <summary>
        /// Polygon area written by CalculateSurfaceArea. It scales particle emission rates.
        /// </summary>
        public float surfaceArea { get; set; }
        
        /// <summary>
        /// Walks the fan of half-edges that end at one node. From each half-edge it steps to the
        /// next half-edge in the same triangle, which starts at the node, then crosses to that
        /// edge's filtered opposite, which ends at the node again. The walk stops on returning to
        /// the start (a closed fan) or on -1 (an open side). For an open fan, only a start whose
        /// own opposite is -1 covers every triangle, which is why TriangulateSurfaceMesh prefers
        /// such starts.
        /// </summary>
        internal IEnumerable<int> FilteredEdgesAroundPoint(int idxOfHalfEdgeEndingAtPoint)
        {
            var edgesAroundPoint = new List<int>();
            {
                int edgeIterator = idxOfHalfEdgeEndingAtPoint;
                do
                {
                    edgesAroundPoint.Add(edgeIterator);
                    int edgeIteratorNext = triangulation.NextHalfedge(edgeIterator);
                    // A -1 here means the neighbouring triangle is missing or was filtered out, so
                    // the walk cannot continue around the node in this direction.
                    edgeIterator = triangulationAdjacentHalfEdges[edgeIteratorNext];
                } while (edgeIterator != -1 && edgeIterator != idxOfHalfEdgeEndingAtPoint);
            }
            return edgesAroundPoint;
        }

        private void ForEachTriangleOfPoint(int pointIdx, Action<ITriangle> callback)
        {
            var edgesAroundPoint = FilteredEdgesAroundPoint(pointIdx);

            foreach (var edge in edgesAroundPoint)
            {
                int triangle = triangulation.TriangleOfEdge(edge);
                callback.Invoke(triangulationTriangles[triangle]);
            }
        }

        private float CalculateAreaForNode(int pointIdx)
        {
            float area = 0;

            // iterate around triangles connected to pointIdx point
            {
                ForEachTriangleOfPoint(pointIdx, (triangle) =>
                {
                    var points = (IPoint[])triangle.Points;

                    float3 p1 = float3.zero;
                    float3 p2 = float3.zero;
                    float3 p3 = float3.zero;
                    for (int i = 0; i < 3; i += 1)
                    {
                        var p = points[i];
                        float3 v = new float3((float)p.X, 0, (float)p.Y);
                        if (i == 0) p1 = v;
                        if (i == 1) p2 = v;
                        if (i == 2) p3 = v;
                    }

                    area += GeometryUtil.TriangleArea(p1, p2, p3);
                });
            }

            // divide by three because it could be summed up to 3x per vertex
            area /= 3;
            return area;
        }

        /// <summary>
        /// Averages the corners of an unfiltered Delaunator triangle, so any index below
        /// Triangles.Length / 3 is valid, including triangles that filtering later removes.
        /// </summary>
        private float2 CalculateCentroidOfTriangle(int triangleIdx)
        {
            var points = (IPoint[])triangulationTriangles[triangleIdx].Points;
            var centroid = float2.zero;
            for (int i = 0; i < points.Length; i += 1)
            {
                var p = points[i];
                centroid.x += (float)p.X;
                centroid.y += (float)p.Y;
            }
            return centroid / new float2(points.Length);
        }

        /// <summary>
        /// localBounds is raised by the instance height so that culling in RenderVisuals covers
        /// instances standing above the flat mesh. worldBounds is taken from the unraised mesh
        /// bounds. Nothing happens until a surface mesh exists.
        /// </summary>
        private void UpdateWorldBounds()
        {
            if (surfaceMesh)
            {
                localBounds = surfaceMesh.bounds;
                localBounds.max += new Vector3(0f, evaluatedHeight, 0f);
                worldBounds = Bounding.LocalToWorldBounds(transform.localToWorldMatrix, surfaceMesh.bounds);
            }
        }

        internal void GeneratePointCloud()
        {
            // Null-conditional, so this is a no-op before SetUpTopology has created the cloud.
            pointCloud?.GenerateBlueNoiseDistribution();
        }

        private void FilterPointsByBoundary()
        {
            // Copies the cloud's points into the filter, runs the inside-polygon test
            // synchronously, and replaces pointsInsidePolygon with a persistent copy. The copy is
            // taken inside the using block because the filter and its result array are disposed
            // when the block ends.
            using (var pointsInsidePolygonFilter = new PointsInsidePolygonFilter2D(pointCloud.pointArray.ToArray(), polygonVertices))
            {
                pointsInsidePolygonFilter.ExecuteFilterJobSync();
                if (pointsInsidePolygon.IsCreated) pointsInsidePolygon.Dispose();
                pointsInsidePolygon = new NativeArray<float2>(pointsInsidePolygonFilter.filteredPointsArray, Allocator.Persistent);
            }
        }
        
        /// <summary>
        /// Runs three dependent stages: build one world-space ray per vertex, run the batched
        /// physics raycasts, then write the hit positions back into verticesNativeArray in local
        /// space. It completes them before returning so the temporary arrays can be freed. It only
        /// runs when projection is on and the vertices were freshly generated rather than
        /// deserialised.
        /// </summary>
        private void ProjectPointsToSurface()
        {
            if (!projectToSurface) return;

            int pointCount = verticesNativeArray.Length;
            var raycastHits = new NativeArray<RaycastHit>(pointCount, Allocator.TempJob, NativeArrayOptions.ClearMemory);
            var raycastCommands = new NativeArray<RaycastCommand>(pointCount, Allocator.TempJob, NativeArrayOptions.ClearMemory);
            {
                buildRaycastCommandsListJob.commands = raycastCommands;
                // Rays are built in world space because physics queries work in world space. The
                // interpret job converts the results back with the inverse matrix.
                buildRaycastCommandsListJob.worldMatrix = transform.localToWorldMatrix;
                buildRaycastCommandsListJob.points = verticesNativeArray;
                buildRaycastCommandsListJob.maxDistance = maxProjectToSurfaceDistance;
                buildRaycastCommandsListJob.layerMask = surfaceProjectionLayerMask;

                interpretRaycastResultsJob.raycastHits = raycastHits;
                interpretRaycastResultsJob.raycastCommands = raycastCommands;
                interpretRaycastResultsJob.invWorldMatrix = transform.worldToLocalMatrix;
                interpretRaycastResultsJob.vertices = verticesNativeArray;

                var buildRaycastCommandListJobHandle = buildRaycastCommandsListJob.Schedule(pointCount, 32);

                // Batched raycasts are scheduled after the command-building job, with at least one
                // command per job, and they write one RaycastHit per command index.
                buildRaycastCommandListJobHandle = RaycastCommand.ScheduleBatch(raycastCommands, raycastHits, 1, buildRaycastCommandListJobHandle);

                var interpretRaycastResultsJobHandle = interpretRaycastResultsJob.Schedule(pointCount, 32, buildRaycastCommandListJobHandle);

                // Completing here makes projection synchronous, so TriangulateSurfaceMesh can read
                // the projected positions right after PopulateVerticesArray returns.
                interpretRaycastResultsJobHandle.Complete();
            }
            raycastCommands.Dispose();
            raycastHits.Dispose();
        }

        [BurstCompile]
        struct BuildRaycastCommandsListJob : IJobParallelFor
        {
            [ReadOnly]
            public float4x4 worldMatrix;

            [ReadOnly]
            public float maxDistance;

            [ReadOnly]
            public NativeArray<float3> points;

            [ReadOnly]
            public LayerMask layerMask;

            [WriteOnly]
            public NativeArray<RaycastCommand> commands;

            public void Execute(int index)
            {
                var point = points[index];
                // Vertices are puddle-local, so the transform puts each ray origin at the vertex's
                // world position.
                var origin = math.transform(worldMatrix, point);

                // c1.xyz is the world-space image of the local Y axis, so negating it casts along
                // the puddle's own down direction and follows any tilt of the transform rather
                // than world down.
                var up = -worldMatrix.c1.xyz;
                var direction = up;
                
                commands[index] = new RaycastCommand(origin, direction, maxDistance, layerMask);
            }
        }

        [BurstCompile]
        struct InterpretRaycastResultsJob : IJobParallelFor
        {
            [ReadOnly]
            public float4x4 invWorldMatrix;

            [ReadOnly]
            public NativeArray<RaycastCommand> raycastCommands;

            [ReadOnly]
            public NativeArray<RaycastHit> raycastHits;

            [WriteOnly]
            public NativeArray<float3> vertices;

            public void Execute(int index)
            {
                var command = raycastCommands[index];
                var hit = raycastHits[index];

                // A hit result with no collider leaves distance at 0, so a zero distance is read
                // as a miss.
                bool hasHit = hit.distance > 0;
                // On a miss, the ray length falls back to the command's full distance, so the
                // vertex still moves maxDistance along the ray.
                float newRayLength = math.select(command.distance, hit.distance, hasHit);
                var point = (float3)command.from + (float3)command.direction * newRayLength;
                // Writes back the full 3D position, so projected vertices gain a height while
                // their XZ stays on the ray's line.
                vertices[index] = math.transform(invWorldMatrix, point);
            }
        }

        /// <summary>
        /// Removes Delaunay triangles outside a possibly concave boundary while keeping slot
        /// positions, so triangle i still owns slots 3i to 3i+2 afterwards. A triangle is dropped
        /// when its centroid is outside the polygon or when one of its edges crosses a boundary
        /// edge more than 0.001 from that edge's endpoints. Dropped triangles leave -1 in all three
        /// slots of both output arrays.
        /// </summary>
        private void FilterTriangulation()
        {
            List<int> filteredTriangles = new List<int>();
            List<int> filteredHalfEdges = new List<int>();
            if (polygonNativeArray.IsCreated) polygonNativeArray.Dispose();
            // Rebuilt on every filtering pass because the polygon may have changed.
            // AddSedimentAtPosition later tests points against this same copy.
            polygonNativeArray = new NativeArray<float2>(polygonVertices, Allocator.Persistent);

            for (int i = 0; i < triangulation.Triangles.Length / 3; i += 1)
            {
                bool isCentroidOutsideBoundary = !GeometryUtil.IsPointInsidePolygon(CalculateCentroidOfTriangle(i), polygonNativeArray);

                bool isTriangleEdgesIntersectingBoundary = false;

                if (!isCentroidOutsideBoundary)
                {
                    for (int j = 0; j < 3; j += 1)
                    {
                        int vertexIndex = i * 3 + j;

                        var v1 = triangulation.Points[triangulation.Triangles[vertexIndex]];
                        // v1 to v2 is the half-edge's own segment, from its start node to the
                        // start node of the next half-edge in the triangle.
                        var v2 = triangulation.Points[triangulation.Triangles[triangulation.NextHalfedge(vertexIndex)]];

                        float2 fV1 = (float2)new double2(v1.X, v1.Y);
                        float2 fV2 = (float2)new double2(v2.X, v2.Y);

                        for (int k = 0; k < polygonVertices.Length; k += 1)
                        {
                            float2 l1 = polygonVertices[k];
                            float2 l2 = polygonVertices[(k + 1) % polygonVertices.Length];

                            float2 intersectionPoint = default(float2);
                            bool doLinesIntersect = GeometryUtil.IntersectLines(fV1, fV2, l1, l2, ref intersectionPoint);
                            if (doLinesIntersect)
                            {
                                // Crossings at a triangle's own corner are ignored. Boundary
                                // vertices are triangle corners, so without this check every
                                // triangle touching the boundary would count as crossing it.
                                if (math.distance(intersectionPoint, fV1) < 0.001f) continue;
                                if (math.distance(intersectionPoint, fV2) < 0.001f) continue;

                                isTriangleEdgesIntersectingBoundary = true;
                                break;
                            }
                        }

                        if (isTriangleEdgesIntersectingBoundary)
                        {
                            break;
                        }
                    }

                }

                // for the sake of keeping it simple, we don't handle cases which are both intersecting the boundary and have the 
                // centroid of triangle outside the boundary

                bool shouldSkip = isCentroidOutsideBoundary || isTriangleEdgesIntersectingBoundary;

                if (!shouldSkip)
                {
                    // Kept triangles copy their node indices and opposites unchanged. Opposites
                    // that point into removed triangles are cleared in the pass below.
                    filteredTriangles.Add(triangulation.Triangles[i * 3]);
                    filteredTriangles.Add(triangulation.Triangles[i * 3 + 1]);
                    filteredTriangles.Add(triangulation.Triangles[i * 3 + 2]);
                    filteredHalfEdges.Add(triangulation.Halfedges[i * 3]);
                    filteredHalfEdges.Add(triangulation.Halfedges[i * 3 + 1]);
                    filteredHalfEdges.Add(triangulation.Halfedges[i * 3 + 2]);
                }
                else
                {
                    //kind of hacky way to just add something into triangles filtered list so that it has 1:1 map with split vertices
                    filteredTriangles.Add(-1);
                    filteredTriangles.Add(-1);
                    filteredTriangles.Add(-1);
                    filteredHalfEdges.Add(-1);
                    filteredHalfEdges.Add(-1);
                    filteredHalfEdges.Add(-1);
                }
            }

            // A kept half-edge whose opposite now lies in a removed triangle would let walks cross
            // into -1 slots. Clearing it turns that edge into an open side of the filtered mesh.
            for (int e = 0; e < filteredHalfEdges.Count; e += 1)
                if (filteredHalfEdges[e] != -1 && filteredTriangles[filteredHalfEdges[e]] == -1) filteredHalfEdges[e] = -1;

            // Equals the unfiltered Triangles.Length, because every triangle contributes three
            // slots whether or not it is kept.
            filteredSplitVertexCount = filteredTriangles.Count;
            if (triangulationHalfEdges.IsCreated) triangulationHalfEdges.Dispose();
            triangulationHalfEdges = filteredTriangles.ToNativeArray(Allocator.Persistent);
            if (triangulationAdjacentHalfEdges.IsCreated) triangulationAdjacentHalfEdges.Dispose();
            triangulationAdjacentHalfEdges = filteredHalfEdges.ToNativeArray(Allocator.Persistent);
        }

        /// <summary>
        /// Baked puddles restore vertex positions, already projected, from serialisedState.
        /// Otherwise interior points come first and boundary vertices last, all at y = 0, followed
        /// by optional projection. This order defines node indices, because the triangulation is
        /// built over the array in this order.
        /// </summary>
        private void PopulateVerticesArray()
        {
            bool didDeserialise = false;
            // DeserialiseState clears isBaked and returns false on a version mismatch or zero
            // vertices, which sends control to the regeneration branch below.
            if (isBaked && serialisedState != null && serialisedState.Length > 0)
                didDeserialise = DeserialiseState();

            if (!didDeserialise)
            {
                if (verticesNativeArray.IsCreated) verticesNativeArray.Dispose();
                verticesNativeArray = new NativeArray<float3>(vertexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

                int k = 0;
                for (; k < pointsInsidePolygon.Length; k += 1)
                {
                    var p = pointsInsidePolygon[k];
                    verticesNativeArray[k] = new float3(p.x, 0, p.y);
                }

                // k continues from the interior count while i restarts at 0 for the polygon. With
                // 40 interior points, polygon vertex 0 lands at index 40.
                for (int i = 0; k < vertexCount; k += 1, i += 1)
                {
                    var p = polygonVertices[i];
                    verticesNativeArray[k] = new Vector3(p.x, 0, p.y);
                }

                ProjectPointsToSurface();
            }
        }

        /// <summary>
        /// Builds the nodes, triangulates their XZ positions, filters the triangles and writes a
        /// surface mesh where every half-edge slot is its own vertex, so each corner can carry its
        /// own UVs. It also sizes the per-node and per-slot UV arrays and builds the
        /// node-to-start-half-edge lookup. With fewer than three vertices it destroys the mesh and
        /// clears the triangulation instead.
        /// </summary>
        private void TriangulateSurfaceMesh()
        {
            if (vertexCount >= 3)
            {
                PopulateVerticesArray();

                DPoint2[] points = new DPoint2[vertexCount];
                // Only XZ is triangulated, so projected heights do not affect connectivity.
                for (int i = 0; i < verticesNativeArray.Length; i += 1) {
                    var p = verticesNativeArray[i];
                    points[i] = p.xz;
                }

                // Node indices are positions in this array, so node i is always
                // verticesNativeArray[i].
                triangulation = new Delaunator(points);
                // Keeps the unfiltered triangle list; CalculateCentroidOfTriangle indexes into it
                // by unfiltered triangle number.
                triangulationTriangles = new List<ITriangle>(triangulation.GetTriangles());

                // Set before filtering so the count is valid even before FilterTriangulation runs;
                // filtering writes the same value again.
                filteredSplitVertexCount = triangulation.Triangles.Length;

                FilterTriangulation();

                var vertices = new Vector3[filteredSplitVertexCount];
                var triangles = new int[filteredSplitVertexCount];
                var newUVs = new Vector3[filteredSplitVertexCount];

                if (pointDynamicStateUVs.IsCreated) pointDynamicStateUVs.Dispose();
                // Per-node UV copy sized by node count and zeroed. splitPointDynamicStateUVs is
                // the per-slot copy that the mesh actually reads.
                pointDynamicStateUVs = new NativeArray<float4>(vertexCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);

                if (splitPointDynamicStateUVs.IsCreated) splitPointDynamicStateUVs.Dispose();
                splitPointDynamicStateUVs = new NativeArray<float4>(filteredSplitVertexCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                
                if (pointIdToHalfEdgeIdNativeArray.IsCreated) pointIdToHalfEdgeIdNativeArray.Dispose();
                pointIdToHalfEdgeIdNativeArray = new NativeArray<int>(filteredSplitVertexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                for (int i = 0; i < filteredSplitVertexCount; i += 1)
                {
                    // UninitializedMemory leaves arbitrary values, and -1 must mark nodes that
                    // have no kept triangle.
                    pointIdToHalfEdgeIdNativeArray[i] = -1;
                }

                for (int i = 0; i < filteredSplitVertexCount; i += 1)
                {
                    // Removed slots keep vertex zero and index 0, so every removed triangle
                    // becomes a zero-area triangle on vertex 0 and covers no pixels.
                    if (triangulationHalfEdges[i] >= 0)
                    {
                        vertices[i] = verticesNativeArray[triangulationHalfEdges[i]];

                        triangles[i] = i;

                        // Reads the freshly zeroed per-node array, so every slot starts empty
                        // here. Real values arrive through UpdateSplitFillUVsJob.
                        splitPointDynamicStateUVs[i] = pointDynamicStateUVs[triangulationHalfEdges[i]];
                        // Corner k of each triangle gets the k-th unit vector, e.g. slots 6, 7 and
                        // 8 get (1,0,0), (0,1,0) and (0,0,1). Interpolated across the face, this
                        // gives barycentric coordinates in UV channel 2.
                        int alpha = i % 3;
                        newUVs[i] = new Vector3(alpha == 0 ? 1f : 0f, alpha == 1 ? 1f : 0f, alpha == 2 ? 1f : 0f);
                    }
                }

                if (surfaceMesh == null)
                {
                    surfaceMesh = new Mesh { name = gameObject.name + " surface mesh" };
                    // Marked dynamic because UV channel 1 is rewritten whenever renderer data
                    // changes.
                    surfaceMesh.MarkDynamic();
                }
                else
                {
                    // Clearing instead of recreating keeps the same Mesh object for anything
                    // already holding surfaceMesh.
                    surfaceMesh.Clear();
                }

                surfaceMesh.vertices = vertices;
                surfaceMesh.triangles = triangles;
                surfaceMesh.RecalculateNormals();
                surfaceMesh.RecalculateTangents();

                // encode fill and frozen values into UVs
                surfaceMesh.SetUVs(1, splitPointDynamicStateUVs);

                #region GENERATE_UVS
                surfaceMesh.SetUVs(2, newUVs);
                #endregion

                UpdateWorldBounds();

                CalculateSurfaceArea();

                // Picks, for each node, the half-edge ending at it that FilteredEdgesAroundPoint
                // should start from: the first one found, replaced by any whose opposite is -1.
                // Starting at such an open-side half-edge lets the walk cover the whole fan before
                // it hits -1.
                for (int i = 0; i < triangulationHalfEdges.Length; i += 1)
                {
                    // The next half-edge in the triangle starts where half-edge i ends, so this
                    // reads the node at the end of i.
                    int ptIdxEndingAtHalfEdge = triangulationHalfEdges[triangulation.NextHalfedge(i)];
                    if (ptIdxEndingAtHalfEdge != -1)
                    {
                        if (pointIdToHalfEdgeIdNativeArray[ptIdxEndingAtHalfEdge] == -1 || triangulationAdjacentHalfEdges[i] == -1)
                        {
                            pointIdToHalfEdgeIdNativeArray[ptIdxEndingAtHalfEdge] = i;
                        }
                    }
                }
            }
            else
            {
                if (surfaceMesh != null)
                {
                    SedimentUtil.DestroyObjectAppropriately(surfaceMesh);
                    surfaceMesh = null;
                }
                triangulation = null;
            }
        }

        /// <summary>
        /// Shoelace formula over the closed polygon: sums (x[i+1]-x[i])*(y[i+1]+y[i]) and halves
        /// the absolute value. For the unit square (0,0),(1,0),(1,1),(0,1) the terms are 0, 0, -2
        /// and 0, giving an area of 1. It measures the polygon, not the kept triangles.
        /// </summary>
        private void CalculateSurfaceArea()
        {
            List<float2> points = polygonVertices.ToList();
            points.Add(points[0]); //add the first point at the end.

            surfaceArea = Mathf.Abs((points.Take(points.Count - 1).
                    Select((p, i) => (points[i + 1].x - p.x) * (points[i + 1].y + p.y)).Sum()) / 2);
        }

        /// <summary>
        /// Full rebuild of points, filtering and mesh. It needs pointCloud from SetUpTopology and
        /// current minExtent/maxExtent from RefreshGridProperties. While the component is disabled
        /// it does nothing, so the old topology stays.
        /// </summary>
        private void RegenerateTopology()
        {
            if (pointCloud != null && enabled)
            {
                pointCloud.Reset(minExtent, maxExtent, minDistanceBetweenPoints);
                GeneratePointCloud();
                FilterPointsByBoundary();
                TriangulateSurfaceMesh();
            }
        }

        private void SetUpTopology()
        {
            pointCloud?.Dispose();
            // This is the only place the seed reaches the cloud. RegenerateTopology only resets
            // extents and spacing.
            pointCloud = new PointCloud2DGrid(minExtent, maxExtent, minDistanceBetweenPoints, randomSeed);
            pointCloud.SetUp();

            // Placeholder UV arrays sized by grid cell count, created only if absent.
            // TriangulateSurfaceMesh replaces both with arrays sized by node and slot count.
            if (!pointDynamicStateUVs.IsCreated)
                pointDynamicStateUVs = new NativeArray<float4>(pointCloud.grid.cellCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            if (!splitPointDynamicStateUVs.IsCreated)
                splitPointDynamicStateUVs = new NativeArray<float4>(pointCloud.grid.cellCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
        }

        /// <summary>
        /// Releases everything SetUpTopology and TriangulateSurfaceMesh allocated. The two UV
        /// arrays are disposed without an IsCreated check, so SetUpTopology must have run first.
        /// </summary>
        private void TearDownTopology()
        {
            splitPointDynamicStateUVs.Dispose();
            pointDynamicStateUVs.Dispose();
            if (pointIdToHalfEdgeIdNativeArray.IsCreated) pointIdToHalfEdgeIdNativeArray.Dispose();
            pointCloud?.Dispose();
            if (pointsInsidePolygon.IsCreated) pointsInsidePolygon.Dispose();
            if (triangulationAdjacentHalfEdges.IsCreated) triangulationAdjacentHalfEdges.Dispose();
            if (triangulationHalfEdges.IsCreated) triangulationHalfEdges.Dispose();
            if (verticesNativeArray.IsCreated) verticesNativeArray.Dispose();
            if (surfaceMesh != null)
            {
                SedimentUtil.DestroyObjectAppropriately(surfaceMesh);
                surfaceMesh = null;
            }
            if (polygonNativeArray.IsCreated) polygonNativeArray.Dispose();
        }

        #endregion
        #region Mesh Collision

        /// <summary>
        /// LayerField shows the value as a layer picker. It is applied when the collision object is
        /// created and again in ValidateCollision.
        /// </summary>
        [LayerField]
        [Header("Collision")]
        public int collisionLayer;

        /// <summary>
        /// The collision mesh is a prism for each fully frozen triangle. Bottom vertices sit at
        /// node positions and top vertices are raised by evaluatedHeight. The vertex buffer holds
        /// every node twice and is built once, so only the index list changes as nodes freeze and
        /// melt.
        /// </summary>
        private Mesh   collisionMesh;
        private GameObject collisionGameObj;
        private MeshCollider meshCollider;
        public  MeshCollider collider => meshCollider;
        private NativeList<int> fullyFrozenTrianglesList;
        private NativeList<int> collisionMeshIndices;
        private NativeArray<float3> collisionMeshVertices;

        private BuildCollisionVerticesJob buildCollisionVerticesJob;
        private BuildFullyFrozenTrianglesListJob buildFullyFrozenTrianglesListJob;
        private BuildIndexBufferForCollisionMeshJob buildIndexBufferForCollisionMeshJob;
        private BakeCollisionMeshJob bakeCollisionMeshJob;

        /// <summary>
        /// A rebuild spans two schedule/complete cycles. Idle schedules the index jobs and moves to
        /// BuildingMesh; CompleteCollisionJobs uploads indices; the next schedule bakes
        /// (BakingMesh) or clears the collider; the next completion assigns the mesh and returns to
        /// Idle.
        /// </summary>
        private enum CollisionUpdateStage
        {
            Idle,
            BuildingMesh,
            BakingMesh
        }

        private CollisionUpdateStage collisionUpdateStage;
        /// <summary>
        /// Set when nodes freeze or melt and consumed only in Idle, so requests made during a
        /// rebuild wait for the following one.
        /// </summary>
        private bool collisionNeedsRebuild;

        private void MarkCollisionForRebuild()
        {
            collisionNeedsRebuild = true;
        }

        /// <summary>
        /// Native buffers are made in both modes, but the collision object, mesh and collider exist
        /// only in play mode. The vertex buffer is filled once here from current node positions.
        /// </summary>
        private void OnEnableCollision()
        {
            if (collisionMeshVertices.IsCreated) collisionMeshVertices.Dispose();
            // Twice the node count: indices [0,n) are bottom vertices and [n,2n) top vertices,
            // matching the logicalVertexCount offset used by BuildIndexBufferForCollisionMeshJob.
            collisionMeshVertices = new NativeArray<float3>(verticesNativeArray.Length * 2, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

            if (Application.isPlaying)
            {
                // Creating collision
                collisionGameObj = new GameObject(gameObject.name + " Collision", typeof(MeshCollider)) { hideFlags = HideFlags.DontSave };
                collisionGameObj.transform.parent = transform;
                collisionGameObj.transform.localPosition = Vector3.zero;
                collisionGameObj.transform.localRotation = Quaternion.identity;
                collisionGameObj.layer = collisionLayer;

                collisionMesh = new Mesh { name = gameObject.name + ".collisionMesh" };
                collisionMesh.MarkDynamic();

                buildCollisionVerticesJob.collisionVertices = collisionMeshVertices;
                buildCollisionVerticesJob.logicalVertices = verticesNativeArray;
                buildCollisionVerticesJob.topVerticesHeightOffset = evaluatedHeight;
                var buildCollisionVerticesJobHandle = buildCollisionVerticesJob.Schedule(collisionMeshVertices.Length, 16);
                buildCollisionVerticesJobHandle.Complete();

                collisionMesh.SetVertices(collisionMeshVertices.Reinterpret<Vector3>());

                meshCollider = collisionGameObj.GetComponent<MeshCollider>();
                meshCollider.convex = false;
                // 0 requests no MeshColliderCookingOptions flags.
                meshCollider.cookingOptions = 0;

                // Queues a first build so nodes that start frozen get collision without waiting
                // for a freeze event.
                MarkCollisionForRebuild();
            }

            if (fullyFrozenTrianglesList.IsCreated) fullyFrozenTrianglesList.Dispose();
            // Capacity of one entry per triangle, since BuildFullyFrozenTrianglesListJob adds with
            // AddNoResize, which cannot grow the list.
            fullyFrozenTrianglesList = new NativeList<int>(triangulationHalfEdges.Length / 3, Allocator.Persistent);

            if (collisionMeshIndices.IsCreated) collisionMeshIndices.Dispose();

            // each frozen triangle takes 3 indices for the bottom face, 3 for the top face and 18 for the three side faces,
            // so 24 indices per triangle, or 8 per half-edge
            int totalIndices = triangulationHalfEdges.Length * 8;
            collisionMeshIndices = new NativeList<int>(totalIndices, Allocator.Persistent);
        }

        private void OnDisableCollision()
        {
            if (collisionMeshIndices.IsCreated) collisionMeshIndices.Dispose();
            if (fullyFrozenTrianglesList.IsCreated) fullyFrozenTrianglesList.Dispose();

            if (collisionGameObj)
            {
                SedimentUtil.DestroyObjectAppropriately(collisionMesh);
                collisionMesh = null;
                GameObject.Destroy(collisionGameObj);
                collisionGameObj = null;
            }

            if (collisionMeshVertices.IsCreated) collisionMeshVertices.Dispose();
        }

        /// <summary>
        /// Keeps a live collider's layer in sync with inspector edits; there is nothing to update
        /// in edit mode.
        /// </summary>
        private void ValidateCollision()
        {
            if (collisionGameObj)
            {
                collisionGameObj.layer = collisionLayer;
            }
        }

        [BurstCompile]
        private struct BuildCollisionVerticesJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<float3> logicalVertices;

            [ReadOnly]
            public float topVerticesHeightOffset;
            
            [WriteOnly]
            public NativeArray<float3> collisionVertices;

            /// <summary>
            /// index modulo the node count picks the source node. With 100 nodes, index 130 maps to
            /// node 30 and is raised because 130 is at least 100.
            /// </summary>
            public void Execute(int index)
            {
                var logicalVertex = logicalVertices[index % logicalVertices.Length];

                // if half of the array, then it is a top face vertex
                if (index >= logicalVertices.Length)
                {
                    logicalVertex += new float3(0, topVerticesHeightOffset, 0);
                }

                collisionVertices[index] = logicalVertex;
            }
        }

        /// <summary>
        /// One execution per triangle. Removed triangles with -1 slots are skipped, and a triangle
        /// is listed only when all three nodes have frozenAmount above kNodeFrozenThreshold.
        /// Parallel writes leave the list in arbitrary order, which is why the index job sorts it.
        /// </summary>
        [BurstCompile]
        private struct BuildFullyFrozenTrianglesListJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<int> triangulationHalfEdges;

            [ReadOnly] 
            public NativeArray<NodeDynamicState> dynamicStates;

            [WriteOnly]
            public NativeList<int>.ParallelWriter fullyFrozenTrianglesList;

            public void Execute(int triangleIndex)
            {
                var hs = int3.zero;
                hs.x = triangulationHalfEdges[triangleIndex * 3];
                hs.y = triangulationHalfEdges[triangleIndex * 3 + 1];
                hs.z = triangulationHalfEdges[triangleIndex * 3 + 2];

                // hs holds the triangle's three node indices; a removed triangle has -1 in all of
                // them.
                if (math.all(hs >= int3.zero))
                {
                    var ds1 = dynamicStates[hs.x];
                    var ds2 = dynamicStates[hs.y];
                    var ds3 = dynamicStates[hs.z];

                    if (math.all(AreNodesFrozen(new float3(ds1.frozenAmount, ds2.frozenAmount, ds3.frozenAmount))))
                    {
                        fullyFrozenTrianglesList.AddNoResize(triangleIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Emits 24 indices per frozen triangle: the bottom face with reversed winding so it faces
        /// down, the top face with the original winding, and then two triangles for each of the
        /// three sides. Bottom faces use node indices and top faces use node index plus
        /// logicalVertexCount.
        /// </summary>
        [BurstCompile]
        private struct BuildIndexBufferForCollisionMeshJob : IJob
        {
            [ReadOnly]
            public int logicalVertexCount;

            [ReadOnly]
            public NativeArray<int> triangulationHalfEdges;

            public NativeList<int> fullyFrozenTrianglesList;

            [WriteOnly]
            public NativeList<int> collisionMeshIndices;

            public void Execute()
            {
                //sort the fully frozen triangles indices from the earliest to the last, that way it'll keep the order of mesh indices for the bottom faces
                fullyFrozenTrianglesList.Sort();

                //bottom faces first
                for (int i = 0; i < fullyFrozenTrianglesList.Length; i += 1)
                {
                    int fullyFrozenTrianglesIndex = fullyFrozenTrianglesList[i];
                    // Corners 0, 2, 1 reverse the winding relative to the top face so that the
                    // underside faces outward.
                    collisionMeshIndices.AddNoResize(triangulationHalfEdges[fullyFrozenTrianglesIndex * 3]);
                    collisionMeshIndices.AddNoResize(triangulationHalfEdges[fullyFrozenTrianglesIndex * 3 + 2]);
                    collisionMeshIndices.AddNoResize(triangulationHalfEdges[fullyFrozenTrianglesIndex * 3 + 1]);
                }

                //top faces next
                for (int i = 0; i < fullyFrozenTrianglesList.Length; i += 1)
                {
                    int fullyFrozenTrianglesIndex = fullyFrozenTrianglesList[i];
                    collisionMeshIndices.AddNoResize(triangulationHalfEdges[fullyFrozenTrianglesIndex * 3] + logicalVertexCount);
                    collisionMeshIndices.AddNoResize(triangulationHalfEdges[fullyFrozenTrianglesIndex * 3 + 1] + logicalVertexCount);
                    collisionMeshIndices.AddNoResize(triangulationHalfEdges[fullyFrozenTrianglesIndex * 3 + 2] + logicalVertexCount);
                }

                // side faces
                for (int i = 0; i < fullyFrozenTrianglesList.Length; i += 1)
                {
                    int fullyFrozenTrianglesIndex = fullyFrozenTrianglesList[i];
                    int v1 = triangulationHalfEdges[fullyFrozenTrianglesIndex * 3];
                    int v2 = triangulationHalfEdges[fullyFrozenTrianglesIndex * 3 + 1];
                    int v3 = triangulationHalfEdges[fullyFrozenTrianglesIndex * 3 + 2];
                    int v1p = triangulationHalfEdges[fullyFrozenTrianglesIndex * 3] + logicalVertexCount;
                    int v2p = triangulationHalfEdges[fullyFrozenTrianglesIndex * 3 + 1] + logicalVertexCount;
                    int v3p = triangulationHalfEdges[fullyFrozenTrianglesIndex * 3 + 2] + logicalVertexCount;

                    // Each side quad spans one triangle edge between its bottom and top copies,
                    // first v1-v3, then v3-v2, then v2-v1, with each quad split into two
                    // triangles.
                    collisionMeshIndices.AddNoResize(v1);
                    collisionMeshIndices.AddNoResize(v1p);
                    collisionMeshIndices.AddNoResize(v3p);
                    collisionMeshIndices.AddNoResize(v1);
                    collisionMeshIndices.AddNoResize(v3p);
                    collisionMeshIndices.AddNoResize(v3);

                    collisionMeshIndices.AddNoResize(v3);
                    collisionMeshIndices.AddNoResize(v3p);
                    collisionMeshIndices.AddNoResize(v2p);
                    collisionMeshIndices.AddNoResize(v3);
                    collisionMeshIndices.AddNoResize(v2p);
                    collisionMeshIndices.AddNoResize(v2);

                    collisionMeshIndices.AddNoResize(v2);
                    collisionMeshIndices.AddNoResize(v2p);
                    collisionMeshIndices.AddNoResize(v1p);
                    collisionMeshIndices.AddNoResize(v2);
                    collisionMeshIndices.AddNoResize(v1p);
                    collisionMeshIndices.AddNoResize(v1);
                }
            }
        }

        /// <summary>
        /// Physics.BakeMesh may run off the main thread, so cooking happens in a job. Passing false
        /// for convex matches the collider's non-convex setting.
        /// </summary>
        [BurstCompile]
        private struct BakeCollisionMeshJob : IJob
        {
            [ReadOnly]
            public int meshInstanceId;

            public void Execute()
            {
                Physics.BakeMesh(meshInstanceId, false);
            }
        }

        /// <summary>
        /// Only the Idle branch chains onto dependency. In BuildingMesh the bake is scheduled on a
        /// fresh handle, because its input is the mesh filled on the main thread in the previous
        /// CompleteCollisionJobs.
        /// </summary>
        private JobHandle ScheduleCollisionJobs(JobHandle dependency)
        {
            var finalHandle = new JobHandle();
            // Read before any job of this frame runs, so in BuildingMesh it is the count that last
            // frame's index job produced.
            var indexCount = collisionMeshIndices.Length;

            switch (collisionUpdateStage)
            {
                case CollisionUpdateStage.Idle:

                    if (collisionNeedsRebuild)
                    {
                        collisionNeedsRebuild = false;

                        fullyFrozenTrianglesList.Clear();
                        collisionMeshIndices.Clear();

                        buildFullyFrozenTrianglesListJob.triangulationHalfEdges = triangulationHalfEdges;
                        // Reads the back buffer, which this frame's freeze/melt job has just
                        // updated in the dependency chain, so collision follows the newest frozen
                        // states.
                        buildFullyFrozenTrianglesListJob.dynamicStates = nodeDynamicStatesDoubleBuffer.backBuffer;
                        buildFullyFrozenTrianglesListJob.fullyFrozenTrianglesList = fullyFrozenTrianglesList.AsParallelWriter();

                        buildIndexBufferForCollisionMeshJob.logicalVertexCount = verticesNativeArray.Length;
                        buildIndexBufferForCollisionMeshJob.fullyFrozenTrianglesList = fullyFrozenTrianglesList;
                        buildIndexBufferForCollisionMeshJob.collisionMeshIndices = collisionMeshIndices;
                        buildIndexBufferForCollisionMeshJob.triangulationHalfEdges = triangulationHalfEdges;

                        var buildIndexBufferJobHandle = buildFullyFrozenTrianglesListJob.Schedule(triangulationHalfEdges.Length / 3, 32, dependency);
                        finalHandle = buildIndexBufferForCollisionMeshJob.Schedule(buildIndexBufferJobHandle);
                        collisionUpdateStage = CollisionUpdateStage.BuildingMesh;
                    }
                    
                    break;

                case CollisionUpdateStage.BuildingMesh:

                    bakeCollisionMeshJob.meshInstanceId = collisionMesh.GetInstanceID();

                    // Fewer than three indices means no frozen triangle at all, so the collider is
                    // detached instead of baking an empty mesh.
                    if (indexCount >= 3)
                    {
                        finalHandle = bakeCollisionMeshJob.Schedule(finalHandle);
                        collisionUpdateStage = CollisionUpdateStage.BakingMesh;
                    }
                    else
                    {
                        meshCollider.sharedMesh = null;
                        collisionUpdateStage = CollisionUpdateStage.Idle;
                    }


                    break;
            }

            return finalHandle;
        }

        /// <summary>
        /// In BuildingMesh it uploads vertices and the new indices, and the stage stays
        /// BuildingMesh so the next schedule bakes. In BakingMesh the bake has finished, so the
        /// collider takes the mesh and the cycle returns to Idle.
        /// </summary>
        private void CompleteCollisionJobs()
        {
            switch (collisionUpdateStage)
            {
                case CollisionUpdateStage.BuildingMesh:

                    // Clear drops the old vertices and indices. SetIndices follows SetVertices
                    // because indices are checked against the current vertex count.
                    collisionMesh.Clear();
                    collisionMesh.SetVertices(collisionMeshVertices);
                    collisionMesh.SetIndices(collisionMeshIndices.AsArray(), MeshTopology.Triangles, 0);
                    break;

                case CollisionUpdateStage.BakingMesh:

                    meshCollider.sharedMesh = collisionMesh;
                    collisionUpdateStage = CollisionUpdateStage.Idle;
                    break;
            }
        }

        #endregion
        #region Freeze, Melt and Glow

        /// <summary>
        /// Multiplied into meltAmount, so 0 stops melting while freeze spotlights still work.
        /// </summary>
        [Min(0f)]
        [Header("Freeze / Melt")]
        [Tooltip("Use this to make the puddle melt faster (values greater than 1) or slower (values less than one) than the global value. Values of 0 disable melting")]
        public float meltRateMultiplier = 1f;

        /// <summary>
        /// When set, overrideGlowCooldownTime replaces the global glow cooldown from
        /// SedimentSettings.
        /// </summary>
        public bool enableGlowCooldownTimeOverride;

        [Header("Cooldown")]
        public float overrideGlowCooldownTime = 1f;

        /// <summary>
        /// Seconds for freezeMeltAnimation to cross the full 0 to 1 range. It also bounds how long
        /// freeze/melt work keeps running after the last spotlight, and it is passed to the compute
        /// shader and material.
        /// </summary>
        private const float freezeMeltAnimationMaxTime = 2f;

        private UpdateFreezeMeltStateJob updateFreezeMeltStateJob;
        /// <summary>
        /// Casters add to backBuffer during the frame. ScheduleFreezeMeltJobs gives the job that
        /// list, then swaps and clears the new back buffer, so later casts go to a list the running
        /// job is not reading.
        /// </summary>
        private NativeListDoubleBuffer<SedimentCastSpotlightInfo> freezeSpotlights;
        private NativeListDoubleBuffer<SedimentCastSpotlightInfo> meltSpotlights;
        /// <summary>
        /// Per-frame counts of frozen/liquid transitions, reset at every schedule and read in
        /// CompleteFreezeMeltJobs.
        /// </summary>
        private NativeAccumulatorInt nodesMeltedCounter;
        private NativeAccumulatorInt nodesFrozenCounter;
        /// <summary>
        /// Per-frame list of nodes that froze, melted or were hit by a freeze spotlight. Each node
        /// adds at most one entry per frame, so a capacity equal to the node count is enough for
        /// AddNoResize.
        /// </summary>
        private NativeList<NodeStateChangeInfo> stateChangesList;

        private float glowCooldownTime
        {
            get
            {
                if (!enableGlowCooldownTimeOverride) return SedimentSettings.instance.sedimentChunkGlowCooldownTime;
                return overrideGlowCooldownTime;
            }
        }

        private void OnEnableFreezeMelt()
        {
            freezeSpotlights?.Dispose();
            freezeSpotlights = new NativeListDoubleBuffer<SedimentCastSpotlightInfo>(8, Allocator.Persistent);
            meltSpotlights?.Dispose();
            meltSpotlights = new NativeListDoubleBuffer<SedimentCastSpotlightInfo>(8, Allocator.Persistent);
            nodesMeltedCounter = new NativeAccumulatorInt(Allocator.Persistent);
            nodesFrozenCounter = new NativeAccumulatorInt(Allocator.Persistent);

            if (stateChangesList.IsCreated) stateChangesList.Dispose();
            stateChangesList = new NativeList<NodeStateChangeInfo>(simulationNodeCount, Allocator.Persistent);

            // Zeroing the idle timer makes the node pass run on the first frames after enabling.
            freezeMeltIdleElapsed = 0;
        }

        private void OnDisableFreezeMelt()
        {
            if (stateChangesList.IsCreated) stateChangesList.Dispose();
            if (nodesFrozenCounter.isCreated) nodesFrozenCounter.Dispose();
            if (nodesMeltedCounter.isCreated) nodesMeltedCounter.Dispose();

            freezeSpotlights?.Dispose();
            freezeSpotlights = null;
            meltSpotlights?.Dispose();
            meltSpotlights = null;
        }

        private float freezeMeltIdleElapsed;

        /// <summary>
        /// Resets counters and the change list, decides whether the per-node pass is needed,
        /// schedules it after the simulation jobs and rotates the spotlight buffers. The pass runs
        /// while spotlights arrive and for max(glowCooldownTime, 2 s) after the last one, so glow
        /// decay and animations can finish; with a 1 s cooldown it keeps running for 2 s of frames.
        /// </summary>
        private JobHandle ScheduleFreezeMeltJobs(JobHandle dependency)
        {
            var finalHandle = dependency;

            nodesMeltedCounter.Reset();
            nodesFrozenCounter.Reset();
            stateChangesList.Clear();

            // Spotlights cast since the last call sit in the back buffers.
            bool somethingDidChange = (freezeSpotlights.backBuffer.Length > 0 || meltSpotlights.backBuffer.Length > 0);
            if (somethingDidChange)
            {
                freezeMeltIdleElapsed = 0f;
            }
            else
            {
                // we can skip the work if nothing has changed and nothing will need to change during the 2-second time period
                // where animations occur
                somethingDidChange = freezeMeltIdleElapsed < Mathf.Max(glowCooldownTime, freezeMeltAnimationMaxTime);
                // The timer advances after the comparison, so the first frame on which it reaches
                // the limit is still processed.
                freezeMeltIdleElapsed += Time.deltaTime;
            }

            if (somethingDidChange)
            {
                updateFreezeMeltStateJob.staticStates = nodeStaticStates;
                updateFreezeMeltStateJob.dynamicStates = nodeDynamicStatesDoubleBuffer.backBuffer;
                updateFreezeMeltStateJob.freezeSpotlights = freezeSpotlights.backBuffer;
                updateFreezeMeltStateJob.meltSpotlights = meltSpotlights.backBuffer;
                updateFreezeMeltStateJob.glowCooldownTime = glowCooldownTime;
                updateFreezeMeltStateJob.deltaTime = Time.deltaTime;
                // Divided by point spacing, so a denser puddle melts more per frame. With rate 1,
                // both multipliers 1, deltaTime 0.02 and spacing 0.5, this is 0.04 before
                // spotlight falloff is applied.
                updateFreezeMeltStateJob.meltAmount =
                    SedimentSettings.instance.sedimentMeltRate *
                    SedimentSettings.instance.sedimentPuddleMeltRateMultiplier *
                    meltRateMultiplier * Time.deltaTime / minDistanceBetweenPoints;
                updateFreezeMeltStateJob.expandSpotlightVolume = SedimentSettings.instance.sedimentPuddleExpandChargeLightVolume;
                updateFreezeMeltStateJob.nodesMeltedCounter = nodesMeltedCounter;
                updateFreezeMeltStateJob.nodesFrozenCounter = nodesFrozenCounter;
                updateFreezeMeltStateJob.stateChangesWriter = stateChangesList.AsParallelWriter();
                // Modifies the back buffer in place, after UpdateFillInDynamicStateJob has written
                // this frame's fills there.
                finalHandle = updateFreezeMeltStateJob.Schedule(nodeDynamicStatesDoubleBuffer.activeBuffer.Length, 32, finalHandle);
                // Frozen amount, animation and glow feed the UVs, so running the pass means
                // renderer data must be re-uploaded.
                MarkRendererDataForUpdate();
            }

            freezeSpotlights.SwapBuffers();
            freezeSpotlights.backBuffer.Clear();

            meltSpotlights.SwapBuffers();
            meltSpotlights.backBuffer.Clear();

            return finalHandle;
        }

        private void CompleteFreezeMeltJobs()
        {
            // Counts only threshold crossings, not partial melting, so collision rebuilds and
            // stateChanged fire only when at least one node changed between frozen and liquid.
            bool somethingFroze = nodesMeltedCounter.value > 0 || nodesFrozenCounter.value > 0;
            if (somethingFroze)
            {
                MarkCollisionForRebuild();
                InvokeStateChangedEvent();
            }
        }

        /// <summary>
        /// Raised on the main thread from CompleteFreezeMeltJobs with this frame's transition
        /// counts.
        /// </summary>
        public event Action<StateChangedEventInfo> stateChanged;

        public struct StateChangedEventInfo
        {
            public SedimentPuddle puddle;
            public int nodesFrozen;
            public int nodesMelted;
        }

        private void InvokeStateChangedEvent()
        {
            var eventInfo = new StateChangedEventInfo
            {
                puddle = this,
                nodesFrozen = nodesFrozenCounter.value,
                nodesMelted = nodesMeltedCounter.value
            };
            stateChanged?.Invoke(eventInfo);
        }

        /// <summary>
        /// Takes info that is already in puddle-local space, because the job compares it against
        /// local node positions. It affects nodes in the next ScheduleFreezeMeltJobs.
        /// </summary>
        public void CastFreezeSpotlight(SedimentCastSpotlightInfo spotlightInfo)
        {
            freezeSpotlights.backBuffer.Add(spotlightInfo);
        }

        public void CastFreezeSpotlight(float3 lightOrigin, float3 lightDirection, float maxDistance, float spotAngle)
        {
            // Passes the transform so the world-space light can be expressed in the puddle-local
            // space the job works in.
            var spotlightInfo = SedimentCastSpotlightUtil.LocalSpaceSpotlightInfo(transform, lightOrigin, lightDirection, maxDistance, spotAngle, false);
            freezeSpotlights.backBuffer.Add(spotlightInfo);
        }

        public void CastMeltSpotlight(SedimentCastSpotlightInfo spotlightInfo)
        {
            meltSpotlights.backBuffer.Add(spotlightInfo);
        }

        public void CastMeltSpotlight(float3 lightOrigin, float3 lightDirection, float maxDistance, float spotAngle, bool disableGlow = false)
        {
            var spotlightInfo = SedimentCastSpotlightUtil.LocalSpaceSpotlightInfo(transform, lightOrigin, lightDirection, maxDistance, spotAngle, disableGlow);
            meltSpotlights.backBuffer.Add(spotlightInfo);
        }

        /// <summary>
        /// Any frozenAmount above 0 counts as frozen, so a node stays frozen until melting brings
        /// it to exactly 0, where saturate clamps it.
        /// </summary>
        public const float kNodeFrozenThreshold = 0f;

        [BurstCompile]
        private struct UpdateFreezeMeltStateJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeList<SedimentCastSpotlightInfo> freezeSpotlights;

            [ReadOnly]
            public NativeList<SedimentCastSpotlightInfo> meltSpotlights;

            [ReadOnly]
            public NativeArray<NodeStaticState> staticStates;

            [ReadOnly]
            public float glowCooldownTime;

            [ReadOnly]
            public float deltaTime;

            [ReadOnly]
            public float meltAmount;

            [ReadOnly]
            public float expandSpotlightVolume;

            public NativeArray<NodeDynamicState> dynamicStates;

            [WriteOnly]
            public NativeAccumulatorInt nodesMeltedCounter;
            
            [WriteOnly]
            public NativeAccumulatorInt nodesFrozenCounter;

            [WriteOnly]
            public NativeList<NodeStateChangeInfo>.ParallelWriter stateChangesWriter;
            
            /// <summary>
            /// Signed distance from p to a solid cone sector: a cone with its apex at the origin,
            /// axis direction and full angle angle, capped by a sphere of radius distance; the
            /// value is negative inside. q is p in (distance from the axis, distance along the
            /// axis) coordinates, l is the distance to the spherical cap, and m is the distance to
            /// the slanted side, signed by the side of the slant q is on. direction must be unit
            /// length for q to be correct.
            /// </summary>
            private float SdSolidAngle(float3 p, float angle, float distance, float3 direction)
            {
                angle *= 0.5f;
                float2 c = new float2(math.sin(angle), math.cos(angle));

                float directionDot = math.dot(p, direction);
                float2 q = new float2(math.distance(p, direction * directionDot), directionDot);
                float l = math.length(q) - distance;
                float m = math.length(q - c * math.clamp(math.dot(q, c), 0.0f, distance));
                return math.max(l, m * math.sign(c.y * q.x - c.x * q.y));
            }

            /// <summary>
            /// Cheap range check first, since a node farther than maxDistance plus the expansion
            /// cannot be inside. Subtracting expandSpotlightVolume from the signed distance grows
            /// the cone by that margin in every direction. spotAngle is stored in degrees.
            /// </summary>
            private bool IsNodeInsideSpotlightCone(NodeStaticState staticState, SedimentCastSpotlightInfo spotlightInfo)
            {
                var lightToNodeVector = (float3)staticState.localPosition - spotlightInfo.lightOrigin;
                if (math.length(lightToNodeVector) <= spotlightInfo.maxDistance + expandSpotlightVolume)
                {
                    var sd = SdSolidAngle(lightToNodeVector, math.radians(spotlightInfo.spotAngle), spotlightInfo.maxDistance, spotlightInfo.lightDirection) - expandSpotlightVolume;
                    if (sd < 0f)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Freeze spotlights set frozenAmount to 1 outright, while melt spotlights subtract
            /// meltAmount scaled by falloff and raise glow. Freezing is applied first, so a node
            /// hit by both in one frame ends up partly melted from 1. Nodes with no fill never
            /// change frozen amount.
            /// </summary>
            public void Execute(int index)
            {
                var staticState = staticStates[index];
                var dynamicState = dynamicStates[index];

                bool wasFrozen = SedimentPuddle.IsNodeFrozen(dynamicState.frozenAmount);
                bool hitBySpotlight = false;

                // iterate over all accumulated freeze spotlight infos, and check if they are nearby
                for (int i = 0; i < freezeSpotlights.Length; i += 1)
                {
                    var spotlightInfo = freezeSpotlights[i];

                    if (IsNodeInsideSpotlightCone(staticState, spotlightInfo))
                    {
                        if (dynamicState.fill > 0)
                        {
                            // Freezing is all-or-nothing: anywhere inside the cone gives a full 1,
                            // regardless of distance.
                            dynamicState.frozenAmount = (half)1f;
                            hitBySpotlight = true;
                        }
                    }
                }

                // iterate over all accumulated melt spotlight infos, and check if they are nearby
                float glow = 0;
                for (int i = 0; i < meltSpotlights.Length; i += 1)
                {
                    var spotlightInfo = meltSpotlights[i];
                    if (IsNodeInsideSpotlightCone(staticState, spotlightInfo))
                    {
                        float inverseSquareFalloff = SedimentCastSpotlightUtil.CalculateLimitedInverseSquareFalloff(spotlightInfo, (float3)staticState.localPosition);
                        if (!spotlightInfo.disableGlow)
                        {
                            // glow is min(sqrt(falloff) * 5, 1): a falloff of 0.01 gives 0.5, and
                            // 0.04 or more gives 1. The strongest light wins through max.
                            glow = math.max(glow, math.min(math.pow(inverseSquareFalloff, 0.5f) * 5f, 1f));
                        }

                        if (dynamicState.fill > 0)
                        {
                            // For example, frozenAmount 1, meltAmount 0.04 and falloff 0.5 give
                            // 0.98. saturate keeps the result in 0 to 1.
                            dynamicState.frozenAmount = (half)math.saturate(dynamicState.frozenAmount - meltAmount * inverseSquareFalloff);
                        }
                    }
                }

                bool isFrozen = SedimentPuddle.IsNodeFrozen(dynamicState.frozenAmount);

                bool justFroze = !wasFrozen && isFrozen;
                bool justMelted = wasFrozen && !isFrozen;
                var stateChange = new NodeStateChangeInfo
                {
                    nodeIndex = index,
                    isFrozen = isFrozen,
                    justFrozen = justFroze,
                    justMelted = justMelted,
                };
                
                if (justFroze) nodesFrozenCounter.Add(1);
                if (justMelted) nodesMeltedCounter.Add(1);
                // Freeze-spotlight hits are listed even when the node was already frozen, so
                // freeze particles keep emitting under a held freeze light.
                if (justFroze || justMelted || hitBySpotlight) stateChangesWriter.AddNoResize(stateChange);

                if (justFroze || justMelted)
                {
                    // A transition restarts the animation at its midpoint. It then rises toward 1
                    // while frozen or falls toward 0 while liquid, covering the full range in
                    // freezeMeltAnimationMaxTime seconds, e.g. from 0.5 to 1 in 1 s.
                    dynamicState.freezeMeltAnimation = (half)0.5f;
                }
                else
                {
                    if (isFrozen)
                        dynamicState.freezeMeltAnimation += (half)(deltaTime / freezeMeltAnimationMaxTime);
                    else
                        dynamicState.freezeMeltAnimation -= (half)(deltaTime / freezeMeltAnimationMaxTime);

                    dynamicState.freezeMeltAnimation = (half)math.saturate(dynamicState.freezeMeltAnimation);
                }

                // Glow decays linearly to zero over glowCooldownTime seconds, and EPSILON avoids
                // dividing by a zero cooldown. A new glow replaces the decayed value only if it is
                // higher.
                float decay = (deltaTime / math.max(glowCooldownTime, math.EPSILON));
                dynamicState.meltGlow = (half)math.max(dynamicState.meltGlow - decay, glow);

                dynamicStates[index] = dynamicState;
            }
        }

        #endregion
        #region Islands

        /// <summary>
        /// Maps island number to member node indices. It is cleared and refilled on every
        /// ScheduleIslandsJobs.
        /// </summary>
        private NativeParallelMultiHashMap<int, int> islandIndicesToNodesMultiMap;
        private NativeArray<int> islandCountNativeArray;
        private NativeArray<IslandDetail> islandDetailsNativeArray;
        private NativeBitArray islandsNodeVisitedFlags;
        private NativeQueue<int> islandNodesToVisitQueue;

        /// <summary>
        /// Length of the island detail and description arrays and the index range AnalyseIslandsJob
        /// is scheduled over.
        /// </summary>
        public int maxIslandCount
        {
            get
            {
                return simulationNodeCount / 2;
            }
        }

        public int islandCount { get; private set; }
        public IslandDescription[] islandDescriptions { get; private set; }

        /// <summary>
        /// Main-thread, reusable view of one island that CompleteIslandsJobs refills each frame, so
        /// holders see its contents change.
        /// </summary>
        public class IslandDescription
        {
            public IslandDescription(int initialIndexCapacity, IslandDetail islandDetail)
            {
                nodeIndices = new List<int>(initialIndexCapacity);
                this.islandDetail = islandDetail;
            }

            public bool isFrozen => islandDetail.isFrozen;

            public List<int> nodeIndices { get; private set; }
            public IslandDetail islandDetail { get; private set; }
            
            public Vector3 localCentroid => islandDetail.localCentroid;

            /// <summary>
            /// Capacity only ever grows, so refilling does not reallocate the node list.
            /// </summary>
            internal void Reset(int indexCapacity, IslandDetail islandDetail)
            {
                nodeIndices.Capacity = Mathf.Max(nodeIndices.Capacity, indexCapacity);
                this.islandDetail = islandDetail;
            }
        }

        /// <summary>
        /// Breadth-first flood fill over edgeMap. An island is a connected set of nodes with fill
        /// above 0 that share one frozen state. The first node taken sets the island's state;
        /// neighbours in the other state are skipped without being marked, so they can seed their
        /// own island later. The island count goes to resultIslandCount[0].
        /// </summary>
        [BurstCompile]
        private struct GenerateIslandsJob : IJob
        {
            public int nodeCount;

            public NativeQueue<int> nodesToVisitQueue;

            public NativeBitArray nodesVisitedFlags;

            [ReadOnly]
            public NativeParallelMultiHashMap<int, HalfEdgeStaticState> edgeMap;

            [ReadOnly]
            public NativeArray<NodeDynamicState> nodeDynamicStates;

            public NativeParallelMultiHashMap<int, int> islandsToNodesMultiMap;

            public NativeArray<int> resultIslandCount;

            public void Execute()
            {
                int k = 0;

                for (int i = 0; i < nodeCount; i += 1)
                {
                    // Each unvisited node seeds a search. If it is empty, nothing is marked,
                    // foundIsland stays false and k does not advance.
                    if (!nodesVisitedFlags.IsSet(i))
                        nodesToVisitQueue.Enqueue(i);

                    bool foundIsland = false;
                    bool isFrozen = false;
                    while (nodesToVisitQueue.TryDequeue(out var nodeIndex))
                    {
                        if (nodesVisitedFlags.IsSet(nodeIndex))
                            continue;

                        var nodeDynamicState = nodeDynamicStates[nodeIndex];

                        // skip visiting this node if it is empty
                        if (nodeDynamicState.fill <= 0) continue;

                        bool nodeFrozenState = nodeDynamicState.isFrozen;
                        if (!foundIsland) isFrozen = nodeFrozenState;
                        if (isFrozen != nodeFrozenState) continue;

                        nodesVisitedFlags.Set(nodeIndex, true);

                        foundIsland = true;
                        islandsToNodesMultiMap.Add(k, nodeIndex);

                        foreach (var halfEdgeStaticState in edgeMap.GetValuesForKey(nodeIndex))
                        {
                            // This check only trims the queue. Duplicates can still be enqueued
                            // and are dropped by the visited check on dequeue.
                            if (nodesVisitedFlags.IsSet(halfEdgeStaticState.nodeIndexB)) continue;
                            nodesToVisitQueue.Enqueue(halfEdgeStaticState.nodeIndexB);
                        }
                    }

                    if (foundIsland)
                    {
                        k += 1;
                    }
                }

                resultIslandCount[0] = k;
            }
        }

        /// <summary>
        /// One index per possible island, and indices at or above the real count return early. The
        /// centroid is the mean node position and the area is the sum of node areas. isFrozen is
        /// set if any member is frozen, and GenerateIslandsJob's grouping makes all members share
        /// that state.
        /// </summary>
        [BurstCompile]
        private struct AnalyseIslandsJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeParallelMultiHashMap<int, int> islandsToNodesMultiMap;

            [ReadOnly]
            public NativeArray<NodeStaticState> nodeStaticStates;

            [ReadOnly]
            public NativeArray<NodeDynamicState> nodeDynamicStates;

            [ReadOnly]
            public NativeArray<int> islandCount;

            [WriteOnly]
            public NativeArray<IslandDetail> islandDetails;

            public void Execute(int index)
            {
                // if this index is out of range
                if (index >= islandCount[0]) return;

                float surfaceArea = 0;
                float3 localCentroid = float3.zero;
                int nodeCount = 0;
                bool isFrozen = false;

                foreach (var islandNodeId in islandsToNodesMultiMap.GetValuesForKey(index))
                {
                    var staticState = nodeStaticStates[islandNodeId];
                    var dynamicState = nodeDynamicStates[islandNodeId];

                    localCentroid += (float3)staticState.localPosition;
                    surfaceArea += staticState.surfaceArea;
                    isFrozen |= dynamicState.isFrozen;

                    nodeCount += 1;
                }

                // Guards the division for islands with no listed nodes.
                if (nodeCount > 0)
                {
                    localCentroid /= new float3(nodeCount);
                }

                var islandDetail = new IslandDetail
                {
                    localCentroid = localCentroid,
                    surfaceArea = surfaceArea,
                    isFrozen = isFrozen
                };

                islandDetails[index] = islandDetail;
            }
        }

        void OnEnableIslands()
        {
            if (islandCountNativeArray.IsCreated) islandCountNativeArray.Dispose();
            // One-element array so the generate job can hand its count to the analyse job and to
            // the main thread.
            islandCountNativeArray = new NativeArray<int>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);

            if (islandIndicesToNodesMultiMap.IsCreated) islandIndicesToNodesMultiMap.Dispose();
            islandIndicesToNodesMultiMap =
                new NativeParallelMultiHashMap<int, int>(simulationNodeCount, Allocator.Persistent);

            if (islandDetailsNativeArray.IsCreated) islandDetailsNativeArray.Dispose();
            islandDetailsNativeArray = new NativeArray<IslandDetail>(maxIslandCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);

            if (islandsNodeVisitedFlags.IsCreated) islandsNodeVisitedFlags.Dispose();
            // Uninitialised here because ScheduleIslandsJobs clears it before every use.
            islandsNodeVisitedFlags = new NativeBitArray(simulationNodeCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

            if (islandNodesToVisitQueue.IsCreated) islandNodesToVisitQueue.Dispose();
            islandNodesToVisitQueue = new NativeQueue<int>(Allocator.Persistent);

            // Entries are created lazily by CompleteIslandsJobs and reused on later frames.
            islandDescriptions = new IslandDescription[maxIslandCount];
        }

        void OnDisableIslands()
        {
            if (islandNodesToVisitQueue.IsCreated) islandNodesToVisitQueue.Dispose();
            if (islandsNodeVisitedFlags.IsCreated) islandsNodeVisitedFlags.Dispose();
            if (islandDetailsNativeArray.IsCreated) islandDetailsNativeArray.Dispose();
            if (islandIndicesToNodesMultiMap.IsCreated) islandIndicesToNodesMultiMap.Dispose();
            if (islandCountNativeArray.IsCreated) islandCountNativeArray.Dispose();
        }

        /// <summary>
        /// Clears containers on the main thread before scheduling, so they must not be in use by
        /// earlier jobs at this point. Both jobs read the back buffer after this frame's
        /// freeze/melt pass.
        /// </summary>
        private JobHandle ScheduleIslandsJobs(JobHandle dependency)
        {
            islandsNodeVisitedFlags.Clear();
            islandIndicesToNodesMultiMap.Clear();
            islandCountNativeArray[0] = 0;

            var generateIslandsJob = new GenerateIslandsJob
            {
                edgeMap = edgeMap,
                islandsToNodesMultiMap = islandIndicesToNodesMultiMap,
                nodeDynamicStates = nodeDynamicStatesDoubleBuffer.backBuffer,
                nodesToVisitQueue = islandNodesToVisitQueue,
                nodesVisitedFlags = islandsNodeVisitedFlags,
                resultIslandCount = islandCountNativeArray,
                nodeCount = simulationNodeCount
            };

            var analyseIslandsJob = new AnalyseIslandsJob()
            {
                nodeStaticStates = nodeStaticStateContainer,
                nodeDynamicStates = nodeDynamicStatesDoubleBuffer.backBuffer,
                islandDetails = islandDetailsNativeArray,
                islandsToNodesMultiMap = islandIndicesToNodesMultiMap,
                islandCount = islandCountNativeArray
            };

            var generateIslandsJobHandle = generateIslandsJob.Schedule(dependency);
            // Batch size 1, because each index walks one multimap key and the work per island
            // varies.
            var finalHandle = analyseIslandsJob.Schedule(maxIslandCount, 1, generateIslandsJobHandle);

            return finalHandle;
        }

        /// <summary>
        /// Copies the count and details into reusable descriptions and rebuilds each island's node
        /// list from the multimap.
        /// </summary>
        private void CompleteIslandsJobs()
        {
            islandCount = islandCountNativeArray[0];

            for (int i = 0; i < islandCount; i += 1)
            {
                if (islandDescriptions[i] == null)
                {
                    // New descriptions start with room for maxIslandCount node indices.
                    islandDescriptions[i] = new IslandDescription(maxIslandCount, islandDetailsNativeArray[i]);
                }
                else
                {
                    islandDescriptions[i].Reset(maxIslandCount, islandDetailsNativeArray[i]);
                }

                var descriptionToFill = islandDescriptions[i];
                descriptionToFill.nodeIndices.Clear();
                foreach (var nodeIndex in islandIndicesToNodesMultiMap.GetValuesForKey(i))
                {
                    descriptionToFill.nodeIndices.Add(nodeIndex);
                }
            }
        }
        #endregion
        #region QueryCasts

        /// <summary>
        /// Both intersectors wrap the rendered surface mesh and are created only in play mode, in
        /// OnEnableQuery.
        /// </summary>
        private RayMeshIntersector rayMeshIntersector;
        private CapsuleMeshIntersector capsuleMeshIntersector;
        /// <summary>
        /// Receives one candidate index per batch of ClosestNodeInsidePuddleBatchJob. Its capacity
        /// also decides the batch size in ScheduleClosestNodeJobs.
        /// </summary>
        private NativeList<int> closestNodeIndices;
        private NativeArray<int> closestNodeIndexContainer;

        void OnEnableQuery()
        {
            rayMeshIntersector = new RayMeshIntersector(surfaceMesh);
            capsuleMeshIntersector = new CapsuleMeshIntersector(surfaceMesh);

            if (closestNodeIndices.IsCreated) closestNodeIndices.Dispose();
            // At least 8 and otherwise twice the worker count, e.g. 32 with 16 workers.
            closestNodeIndices = new NativeList<int>(math.max(Unity.Jobs.LowLevel.Unsafe.JobsUtility.JobWorkerMaximumCount * 2, 8), Allocator.Persistent);
            if (closestNodeIndexContainer.IsCreated) closestNodeIndexContainer.Dispose();
            closestNodeIndexContainer = new NativeArray<int>(1, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            // -1 means no node found, matching the check in GetClosestNodeInsidePuddle.
            closestNodeIndexContainer[0] = -1;
        }

        void OnDisableQuery()
        {
            if (closestNodeIndexContainer.IsCreated) closestNodeIndexContainer.Dispose();
            if (closestNodeIndices.IsCreated) closestNodeIndices.Dispose();

            capsuleMeshIntersector?.Dispose(); capsuleMeshIntersector = null;
            rayMeshIntersector?.Dispose(); rayMeshIntersector = null;
        }

        public struct RaycastInput
        {
            public float3 origin;
            public float3 direction;
            public float distance;
        }

        /// <summary>
        /// isFrozen is true when the ray hits the collision mesh, which contains only fully frozen
        /// triangles.
        /// </summary>
        public struct RaycastResult
        {
            public RaycastHit hit;
            public bool isFrozen;
            public bool isSlippery;
            public bool isClimbable;
        }

        /// <summary>
        /// Capsule given by the world-space ends of its centre line and a radius.
        /// </summary>
        public struct CapsulecastInput
        {
            public float3 capsuleLineStart;
            public float3 capsuleLineEnd;
            public float  radius;
        }

        public struct CapsulecastResult
        {
            public int triangleCount;
            public int frozenTriangles;
        }

        /// <summary>
        /// Selects which nodes may be returned; the exact fill tests are in IncludeUsingFilter.
        /// </summary>
        public enum ClosestNodeQueryFilter
        {
            NoFilter,
            Empty,
            AnyFill,
            FullyFilled,
            Frozen
        }

        public enum QueryShape
        {
            Box,
            Sphere,
            Cylinder
        }

        /// <summary>
        /// Tests the frozen collider first, then the rendered surface. A surface hit replaces
        /// result.hit, converted to world space, and decides the return value, while isFrozen still
        /// reflects only the collider test. Without a surface hit, the collider result is returned.
        /// </summary>
        public bool RaycastSync(RaycastInput input, out RaycastResult result)
        {
            var origin = input.origin;
            var direction = input.direction;
            var distance = input.distance;

            result = new RaycastResult();

            result.isFrozen = collider.Raycast(new Ray(origin, direction), out result.hit, distance);
            result.isSlippery = isSlippery;
            result.isClimbable = isClimbable;

            // Passes the full ray vector, direction times distance. The hit point and normal are
            // then treated as puddle-local and converted with TransformPoint and
            // TransformDirection.
            rayMeshIntersector.IntersectRayWorld(origin, direction * distance, transform.localToWorldMatrix);
            if (rayMeshIntersector.hasAnyHits)
            {
                result.hit = rayMeshIntersector.results[0];
                result.hit.point = transform.TransformPoint(result.hit.point);
                result.hit.normal = transform.TransformDirection(result.hit.normal);

                // The surface hit counts only within the requested length.
                return result.hit.distance <= distance;
            }

            return result.isFrozen;
        }

        /// <summary>
        /// Counts surface triangles touched by the capsule and how many of them have all three
        /// nodes frozen. Surface triangle t uses slots 3t to 3t+2, the same layout as
        /// triangulationHalfEdges, so each slot maps back to its node. Removed triangles hold -1,
        /// which GetNodeDynamicState rejects.
        /// </summary>
        public bool CapsulecastSync(CapsulecastInput capsulecastInput, out CapsulecastResult result)
        {
            capsuleMeshIntersector.IntersectCapsuleWorld(capsulecastInput.capsuleLineStart, capsulecastInput.capsuleLineEnd, capsulecastInput.radius, transform);

            var results = capsuleMeshIntersector.results;

            int frozenTriangles = 0;
            foreach (var triangleIndex in results)
            {
                int frozenVertexCount = 0;
                for (int k = 0; k < 3; k += 1)
                {
                    int triangulationIndex = triangleIndex * 3 + k;
                    var halfEdgeIndex = triangulationHalfEdges[triangulationIndex];
                    if (GetNodeDynamicState(halfEdgeIndex, out var dynamicState))
                    {
                        if (dynamicState.isFrozen)
                        {
                            frozenVertexCount += 1;
                        }
                    }
                }
                
                if (frozenVertexCount == 3)  frozenTriangles += 1;
            }

            result = new CapsulecastResult
            {
                triangleCount = capsuleMeshIntersector.results.Length,
                frozenTriangles = frozenTriangles
            };
            return capsuleMeshIntersector.hasResults;
        }

        /// <summary>
        /// Caller-owned accumulators, so shape queries can be scheduled and read later. Allocate
        /// must run before scheduling and Reset before reuse, because the job only adds to them.
        /// </summary>
        public struct ShapeQueryJobResultContainers : IDisposable
        {
            public NativeAccumulatorFloat totalFillAccumulator;
            public NativeAccumulatorInt containedNodeCountAccumulator;
            public NativeAccumulatorInt frozenNodeCountAccumulator;

            public void Allocate(Allocator allocatorLabel)
            {
                totalFillAccumulator = new NativeAccumulatorFloat(allocatorLabel);
                containedNodeCountAccumulator = new NativeAccumulatorInt(allocatorLabel);
                frozenNodeCountAccumulator = new NativeAccumulatorInt(allocatorLabel);
            }

            /// <summary>
            /// Each accumulator is checked, so disposing an instance that was never allocated does
            /// nothing.
            /// </summary>
            public void Dispose()
            {
                if (totalFillAccumulator.isCreated) totalFillAccumulator.Dispose();
                if (containedNodeCountAccumulator.isCreated) containedNodeCountAccumulator.Dispose();
                if (frozenNodeCountAccumulator.isCreated) frozenNodeCountAccumulator.Dispose();
            }

            public void Reset()
            {
                totalFillAccumulator.Reset();
                containedNodeCountAccumulator.Reset();
                frozenNodeCountAccumulator.Reset();
            }
        }

        /// <summary>
        /// Box uses all three extents as half-sizes, Sphere uses extents.x as its radius, and
        /// Cylinder uses x as its radius and y as its half-height.
        /// </summary>
        public struct ShapeQueryInput
        {
            public QueryShape shape;
            public float3 centre;
            public quaternion rotation;
            public float3 extents;
        }

        /// <summary>
        /// Normalised values are averages over contained nodes, set by FillOutShapeQueryResult.
        /// </summary>
        public struct ShapeQueryResult
        {
            public int containedNodes;
            public int frozenNodes;
            
            public float normalisedFillAmount;
            public float normalisedFrozenAmount;
        }
        
        [BurstCompile]
        private struct ShapeQueryNodesJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<NodeStaticState> staticStates;

            [ReadOnly]
            public NativeArray<NodeDynamicState> dynamicStates;

            [ReadOnly]
            public ShapeQueryInput shapeQuery;

            [WriteOnly]
            public NativeAccumulatorFloat totalFillAccumulator;

            [WriteOnly]
            public NativeAccumulatorInt containedNodeCountAccumulator;

            [WriteOnly]
            public NativeAccumulatorInt frozenNodeCountAccumulator;

            public void Execute(int nodeIndex)
            {
                var staticState = staticStates[nodeIndex];

                bool isNodeInside = false;

                switch (shapeQuery.shape)
                {
                    case QueryShape.Box:
                        var localQueryOffsetFromCentre = ((float3)staticState.localPosition) - shapeQuery.centre;

                        // Rotating the offset by the inverse rotation puts it in box space, where
                        // the test is a per-axis comparison. The strict less-than leaves nodes
                        // exactly on a face outside.
                        var localQueryOffsetFromCentreAccountingForRotation = math.mul(math.inverse(shapeQuery.rotation), localQueryOffsetFromCentre);
                        isNodeInside = math.all(math.abs(localQueryOffsetFromCentreAccountingForRotation) < shapeQuery.extents);
                        break;
                    case QueryShape.Sphere:
                        isNodeInside = math.distancesq((float3)staticState.localPosition, shapeQuery.centre) < shapeQuery.extents.x * shapeQuery.extents.x;
                        break;
                    case QueryShape.Cylinder:
                        // The axis is local up rotated by the query rotation, and the height is
                        // twice extents.y. For example, extents (1, 0.5, 0) give radius 1 and
                        // height 1.
                        isNodeInside = Intersection.IsPointInsideCylinder((float3)staticState.localPosition, shapeQuery.centre, math.rotate(shapeQuery.rotation, math.up()), shapeQuery.extents.y * 2f, shapeQuery.extents.x);
                        break;
                }

                if (isNodeInside)
                {
                    var dynamicState = dynamicStates[nodeIndex];

                    totalFillAccumulator.Add(dynamicState.fill);
                    containedNodeCountAccumulator.Add(1);
                    if (dynamicState.isFrozen)
                    {
                        frozenNodeCountAccumulator.Add(1);
                    }
                }
            }
        }

        /// <summary>
        /// Each batch finds its nearest node that passes the filter and lies within queryRange, and
        /// writes one index (-1 if none). The sort job then chooses the nearest among batch
        /// winners. All distances stay squared.
        /// </summary>
        [BurstCompile]
        private struct ClosestNodeInsidePuddleBatchJob : IJobParallelForBatch
        {
            [ReadOnly]
            public NativeArray<NodeStaticState> nodeStaticStates;

            [ReadOnly]
            public NativeArray<NodeDynamicState> nodeDynamicStates;

            [ReadOnly]
            public float3 queryPosition;

            [ReadOnly]
            public float queryRange;

            [ReadOnly]
            public ClosestNodeQueryFilter filter;

            [WriteOnly]
            public NativeList<int>.ParallelWriter closestNodeIndices;

            /// <summary>
            /// Empty means fill below EPSILON and AnyFill is the complement. FullyFilled needs fill
            /// of at least 1, which spreading can exceed.
            /// </summary>
            static bool IncludeUsingFilter(ClosestNodeQueryFilter filter, int nodeIndex, NativeArray<NodeDynamicState> nodeDynamicStates)
            {
                switch (filter)
                {
                    case ClosestNodeQueryFilter.NoFilter: return true;
                    case ClosestNodeQueryFilter.Empty: return nodeDynamicStates[nodeIndex].fill < math.EPSILON;
                    case ClosestNodeQueryFilter.AnyFill: return nodeDynamicStates[nodeIndex].fill >= math.EPSILON;
                    case ClosestNodeQueryFilter.FullyFilled: return nodeDynamicStates[nodeIndex].fill >= 1f;
                    case ClosestNodeQueryFilter.Frozen: return nodeDynamicStates[nodeIndex].isFrozen;
                }
                return true;
            }

            public void Execute(int startIndex, int count)
            {
                float closestDistance = float.MaxValue;
                int closestIndex = -1;

                // Squaring float.MaxValue overflows to infinity, so the unlimited overload admits
                // every node.
                float queryRangeSq = queryRange * queryRange;

                for (int i = 0; i < count; i += 1)
                {
                    int nodeIndex = i + startIndex;
                    if (!IncludeUsingFilter(filter, nodeIndex, nodeDynamicStates)) continue;

                    float distance = math.distancesq((float3)nodeStaticStates[nodeIndex].localPosition, queryPosition);
                    if (distance < closestDistance && distance < queryRangeSq)
                    {
                        closestDistance = distance;
                        closestIndex = nodeIndex;
                    }
                }

                closestNodeIndices.AddNoResize(closestIndex);
            }
        }

        /// <summary>
        /// Linear scan for the smallest squared distance among batch winners, skipping -1 entries.
        /// If every entry is -1, closestNodeIndex keeps the -1 written before scheduling.
        /// </summary>
        [BurstCompile]
        private struct ClosestNodeInsidePuddleSortJob : IJob
        {
            [ReadOnly]
            public float3 queryPosition;

            [ReadOnly]
            public NativeArray<int> closestNodeIndices;

            [ReadOnly]
            public NativeArray<NodeStaticState> staticStates;

            [WriteOnly]
            public NativeArray<int> closestNodeIndex;

            public void Execute()
            {
                float closestDistance = float.MaxValue;

                for (int i = 0; i < closestNodeIndices.Length; i += 1)
                {
                    var index = closestNodeIndices[i];
                    
                    if (index <= -1) continue;

                    float distance = math.distancesq((float3)staticStates[index].localPosition, queryPosition);

                    if (distance < closestDistance)
                    {
                        closestNodeIndex[0] = index;
                        closestDistance = distance;
                    }
                }
            }
        }


        public bool RemoveFillFromNode(int nodeIndex, float fillAmount)
        {
            return AddFillToNode(nodeIndex, -fillAmount);
        }

        /// <summary>
        /// Adds into the active fill-request buffer on the main thread.
        /// ScheduleSimulationUpdateJobs swaps it to the back, folds it into fills and zeroes it.
        /// Negative requests are allowed, and the combined fill is clamped at 0 by
        /// CopyStateIntoAccumulatorsJob. Returns false when disabled or out of range.
        /// </summary>
        public bool AddFillToNode(int nodeIndex, float fillAmount)
        {
            if (enabled)
            {
                var fillRequests = nodeFillRequestDoubleBuffer.activeBuffer;

                if (nodeIndex >= 0 && nodeIndex < fillRequests.Length)
                {
                    float newValue = fillRequests[nodeIndex];
                    newValue += fillAmount;
                    fillRequests[nodeIndex] = newValue;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Converts the world position to local space, rejects points outside the polygon, finds
        /// the nearest node, and turns sediment into fill by dividing by that node's area. For
        /// example, 0.5 sediment on a node of area 0.25 adds a fill of 2, which spreading then
        /// moves to neighbours.
        /// </summary>
        public bool AddSedimentAtPosition(float3 position, float sedimentAmount)
        {
            float3 localPosition = transform.InverseTransformPoint(position);

            if (GeometryUtil.IsPointInsidePolygon(localPosition.xz, polygonNativeArray) &&
                GetClosestNodeInsidePuddle(localPosition, out int nodeIndex))
            {
                var nodeStaticState = nodeStaticStates[nodeIndex];
                // Nodes with no kept triangle have zero area and are rejected before the division.
                if (nodeStaticState.surfaceArea == 0) return false;
                float fillToAdd = sedimentAmount / nodeStaticState.surfaceArea;
                return AddFillToNode(nodeIndex, fillToAdd);
            }
            return false;
        }

        /// <summary>
        /// Unlimited range and no filter.
        /// </summary>
        public bool GetClosestNodeInsidePuddle(float3 localQueryPosition, out int nodeIndex)
        {
            return GetClosestNodeInsidePuddle(localQueryPosition, float.MaxValue, ClosestNodeQueryFilter.NoFilter, out nodeIndex);
        }

        /// <summary>
        /// Synchronous: schedules the batch and sort jobs over the active dynamic buffer and blocks
        /// until they finish.
        /// </summary>
        public bool GetClosestNodeInsidePuddle(float3 localQueryPosition, float queryRange, ClosestNodeQueryFilter filter, out int nodeIndex)
        {
            nodeIndex = -1;

            int resultIndex;
            {
                JobHandle handle = default;
                handle = ScheduleClosestNodeJobs(localQueryPosition, queryRange, nodeStaticStates, nodeDynamicStatesDoubleBuffer.activeBuffer, closestNodeIndexContainer, closestNodeIndices, filter, handle);
                handle.Complete();
                resultIndex = closestNodeIndexContainer[0];
            }

            if (resultIndex > -1)
            {
                nodeIndex = resultIndex;
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool GetNodeStaticState(int nodeIndex, out NodeStaticState nodeStaticState)
        {
            if (nodeStaticStates.IsCreated && nodeIndex >= 0 && nodeIndex < nodeStaticStates.Length)
            {
                nodeStaticState = nodeStaticStates[nodeIndex];
                return true;
            }
            nodeStaticState = default;
            return false;
        }

        /// <summary>
        /// Reads the active buffer, which holds the state from the last CompleteUpdateJobs swap.
        /// </summary>
        public bool GetNodeDynamicState(int nodeIndex, out NodeDynamicState nodeDynamicState)
        {
            nodeDynamicState = default;
            if (nodeDynamicStatesDoubleBuffer == null) return false;
            
            var nodeDynamicStates = nodeDynamicStatesDoubleBuffer.activeBuffer;
            if (nodeIndex >= 0 && nodeIndex < nodeDynamicStates.Length)
            {
                nodeDynamicState = nodeDynamicStates[nodeIndex];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns raw sums into averages. For example, 4 contained nodes with total fill 3 and 1
        /// frozen node give normalisedFillAmount 0.75 and normalisedFrozenAmount 0.25. With no
        /// contained node it returns false and all zeros.
        /// </summary>
        public static bool FillOutShapeQueryResult(ShapeQueryJobResultContainers shapeQueryJobResultContainers, out ShapeQueryResult result)
        {
            int containedNodeCount = shapeQueryJobResultContainers.containedNodeCountAccumulator.value;
            result = new ShapeQueryResult
            {
                containedNodes = 0,
                frozenNodes = 0,
                normalisedFillAmount = 0,
                normalisedFrozenAmount = 0
            };
            if (containedNodeCount > 0)
            {
                result.containedNodes = containedNodeCount;
                result.frozenNodes = shapeQueryJobResultContainers.frozenNodeCountAccumulator.value;
                result.normalisedFillAmount = shapeQueryJobResultContainers.totalFillAccumulator.value / containedNodeCount;
                result.normalisedFrozenAmount = (float)shapeQueryJobResultContainers.frozenNodeCountAccumulator.value / containedNodeCount;
            }

            return containedNodeCount > 0;
        }

        /// <summary>
        /// Converts centre and rotation into puddle space. Extents pass through unchanged, so they
        /// are compared in local units.
        /// </summary>
        public ShapeQueryInput WorldSpaceShapeQueryToLocalSpace(ShapeQueryInput worldSpaceInput)
        {
            return new ShapeQueryInput
            {
                shape = worldSpaceInput.shape,
                centre = transform.InverseTransformPoint(worldSpaceInput.centre),
                rotation = Quaternion.Inverse(transform.rotation) * worldSpaceInput.rotation,
                extents = worldSpaceInput.extents
            };
        }

        /// <summary>
        /// Uses temporary containers that the using block disposes after the synchronous query.
        /// </summary>
        public bool ShapeQuerySync(ShapeQueryInput worldSpaceInput, out ShapeQueryResult result)
        {
            using (var resultContainers = new ShapeQueryJobResultContainers())
            {
                resultContainers.Allocate(Allocator.TempJob);
                return ShapeQuerySync(worldSpaceInput, resultContainers, out result);
            } 
        }

        public bool ShapeQuerySync(ShapeQueryInput worldSpaceInput, ShapeQueryJobResultContainers resultContainers, out ShapeQueryResult result)
        {
            JobHandle handle = default;
            handle = ScheduleAsyncShapeQuery(worldSpaceInput, resultContainers, handle);
            handle.Complete();

            return FillOutShapeQueryResult(resultContainers, out result);
        }

        /// <summary>
        /// Reads the active dynamic buffer. The caller must complete the returned handle before
        /// calling FillOutShapeQueryResult.
        /// </summary>
        public JobHandle ScheduleAsyncShapeQuery(ShapeQueryInput worldSpaceInput, ShapeQueryJobResultContainers resultContainers, JobHandle dependency)
        {
            var localSpaceInput = WorldSpaceShapeQueryToLocalSpace(worldSpaceInput);
            var shapeQueryNodesJob = new ShapeQueryNodesJob
            {
                staticStates = nodeStaticStateContainer,
                dynamicStates = nodeDynamicStatesDoubleBuffer.activeBuffer,
                shapeQuery = localSpaceInput,
                totalFillAccumulator = resultContainers.totalFillAccumulator,
                containedNodeCountAccumulator = resultContainers.containedNodeCountAccumulator,
                frozenNodeCountAccumulator = resultContainers.frozenNodeCountAccumulator,
            };
            return shapeQueryNodesJob.Schedule(simulationNodeCount, 32, dependency);
        }

        private static JobHandle ScheduleClosestNodeJobs(float3 localQueryPosition, float queryRange, NativeArray<NodeStaticState> nodeStaticStates, NativeArray<NodeDynamicState> nodeDynamicStates, NativeArray<int> closestNodeIndexContainerArray, NativeList<int> closestNodeIndicesList, ClosestNodeQueryFilter filter, JobHandle depencency = default)
        {
            //reset before scheduling the jobs
            closestNodeIndexContainerArray[0] = -1;
            closestNodeIndicesList.Clear();

            var closestNodeBatchJob = new ClosestNodeInsidePuddleBatchJob
            {
                nodeStaticStates = nodeStaticStates,
                nodeDynamicStates = nodeDynamicStates,
                queryPosition = localQueryPosition,
                queryRange = queryRange,
                filter = filter,
                closestNodeIndices = closestNodeIndicesList.AsParallelWriter()
            };

            var closestNodeSortJob = new ClosestNodeInsidePuddleSortJob
            {
                staticStates = nodeStaticStates,
                queryPosition = localQueryPosition,
                closestNodeIndices = closestNodeIndicesList.AsDeferredJobArray(),
                closestNodeIndex = closestNodeIndexContainerArray
            };

            // Items per batch, chosen so the number of batches never exceeds the list capacity,
            // because each batch adds one entry with AddNoResize. For example, 1000 nodes and
            // capacity 32 give 32 items per batch and 32 batches.
            int batches = Mathf.CeilToInt((float)nodeStaticStates.Length / closestNodeIndicesList.Capacity);

            var sortJobHandle = closestNodeBatchJob.ScheduleBatch(nodeStaticStates.Length, batches, depencency);
            // The sort job reads the list through AsDeferredJobArray, so it sees the length the
            // batch job produced.
            return closestNodeSortJob.Schedule(sortJobHandle);
        }

        public struct ClosestNodeQueryInput
        {
            public float3 queryPosition;
            public float queryRange;
            public ClosestNodeQueryFilter filter;
        }

        public struct ClosestNodeQueryResult
        {
            public NodeStaticState nodeStaticState;
            public SedimentPuddle puddle;
            public float distance;
            public int nodeIndex;
        }

        /// <summary>
        /// The input is in world space. The returned distance is measured in local units between
        /// the node and the converted query point.
        /// </summary>
        public bool GetClosestNodeSync(ClosestNodeQueryInput input, out ClosestNodeQueryResult result)
        {
            result = new ClosestNodeQueryResult();

            float3 localQueryPosition = transform.InverseTransformPoint(input.queryPosition);

            if (GetClosestNodeInsidePuddle(localQueryPosition, input.queryRange, input.filter, out result.nodeIndex))
            {
                result.nodeStaticState = nodeStaticStates[result.nodeIndex];
                result.distance = math.distance((float3)result.nodeStaticState.localPosition, localQueryPosition);
                result.puddle = this;
                return true;
            }
            return false;
        }
        #endregion
        #region Render
        //rendering arrays
        uint[] args = new uint[5]; //args buffer for draw mesh instanced indirect

        //rendering resources
        [Header("Rendering")]
        public Mesh     overrideInstanceMesh;
        public Material   overrideInstanceMaterial;
        /// <summary>
        /// When set, instance scale, spacing and height come from the override fields below instead
        /// of SedimentSettings.
        /// </summary>
        public bool       overrideInstancePlacement;
        public Material   overrideDataTextureMaterial;
        /// <summary>
        /// Passed to the transform compute shader as _EnableLods with densityLodScale and
        /// densityLodBias. Changes apply when SetupInstanceData runs again.
        /// </summary>
        public bool       enableDensityLods;
        public float      densityLodBias;
        /// <summary>
        /// Only gradient changes from this controller reach the instance material, through
        /// UpdateGlowGradient.
        /// </summary>
        public SedimentChunkGradientController gradientController;
        [Space]
        public bool       enableDebugRendering;
        public Material   overrideDebugMaterial;

        [Tooltip("Use this to add some local offset to the debug mesh when it clips through geometry")]
        public Vector3 debugRenderLocalOffset;
        
        /// <summary>
        /// Resolved choices between per-puddle overrides and SedimentSettings defaults.
        /// SelectRendererResources sets them before any renderer setup reads them.
        /// </summary>
        Material selectedDebugMaterial;
        Mesh selectedInstanceMesh;
        Material selectedInstanceMaterial;
        float selectedInstanceScale;
        Vector2 selectedInstanceSpacing;
        float selectedHeight;
        Material selectedDataTextureMaterial;

        CameraDrawCallback renderCallback;
        Mesh surfaceMesh;
        /// <summary>
        /// Data texture density. A 10 m wide polygon becomes 11 m with the 1.1 margin, then 55
        /// pixels, rounded up to 64.
        /// </summary>
        float pixelsPerMeter = 5f;
        MaterialPropertyBlock debugMaterialProps;
        RenderTexture dataTexture;
        RenderTargetIdentifier dataTextureTarget;
        CommandBuffer dataTextureCommands;
        MaterialPropertyBlock dataTextureMaterialProps;
        /// <summary>
        /// Maps puddle-local positions onto the data texture's clip space; it is built in
        /// SetupRenderTextures.
        /// </summary>
        Matrix4x4 puddleToNDCMatrix;
        float sdfScale;
        SdfFromTexture sdfFromTexture;
        ComputeShader instanceTransformsCompute;
        int2 instanceTransformsComputeThreadGroups;
        /// <summary>
        /// Append buffer holding one 4x4 matrix per instance emitted by the compute shader.
        /// ComputeInstanceData copies its counter into argsBuffer.
        /// </summary>
        ComputeBuffer instanceTransformsBuffer;
        ComputeBuffer argsBuffer;
        MaterialPropertyBlock instanceMaterialProps;
        int2 instanceGridSize;
        int instanceCount;
        Vector3 instanceSize;
        float textureWorldSize;
        int textureSize;
        DepthCapture depthCapture;
        /// <summary>
        /// Property IDs cached once so the per-camera updates avoid string lookups.
        /// </summary>
        int prop_PuddleTime = Shader.PropertyToID("_PuddleTime");
        int prop_LocalToWorld = Shader.PropertyToID("_LocalToWorld");
        int prop_WorldToLocal = Shader.PropertyToID("_WorldToLocal");
        int prop_CameraPosition = Shader.PropertyToID("_CameraPosition");

        int renderLayer;
        RenderTexture depthRenderTexture;
        Texture2D depthTexture2D;
        /// <summary>
        /// Near and far distances stored negated (x for far, y for near). They are fed to shaders
        /// and to the capture camera's clip planes.
        /// </summary>
        Vector2 depthRange;
        /// <summary>
        /// Set after the single capture run from Update, so capturing happens once per setup.
        /// </summary>
        bool depthCaptured;
        /// <summary>
        /// Set whenever node state, snapshots or setup change. CompleteRendererUpdateJobs uploads
        /// UVs and redraws the data texture only while it is set.
        /// </summary>
        bool rendererDataNeedsUpdate;

        public bool enableRendering = true;
        /// <summary>
        /// The live capture target while capturing; otherwise the 2D texture, which is a 1x1
        /// placeholder for unbaked puddles or data restored from baking.
        /// </summary>
        UnityEngine.Texture depthTexture => doDepthCapture ? depthRenderTexture : depthTexture2D;
        /// <summary>
        /// Capture runs only in edit mode, for unbaked puddles that project onto a surface.
        /// </summary>
        bool doDepthCapture =>  projectToSurface && !isBaked && !Application.isPlaying;
        public float evaluatedHeight => !overrideInstancePlacement ? SedimentSettings.instance.sedimentPuddleHeight : overrideHeight;

        public float densityLodScale = 1f;
        [Tooltip("How should this puddle cast shadows?")]
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        [Tooltip("Should this puddle receive shadows that are cast by other things?")]
        public bool receiveShadows = true;
        [Min(0.01f)]
        public float overrideInstanceScale = 0.5f;
        [Min(0.01f)]
        public Vector2 overrideInstanceSpacing = Vector2.one * 0.5f;
        public float overrideHeight = 0.4f;

        UpdateMeshFillUVsJob updateMeshFillUVsJob;
        UpdateSplitFillUVsJob updateSplitFillUVsJob;
        /// <summary>
        /// Per-node UVs, with x as fill, y as frozen amount, z as animation and w as glow.
        /// splitPointDynamicStateUVs copies them to every triangle corner for the mesh.
        /// </summary>
        NativeArray<float4> pointDynamicStateUVs;
        NativeArray<float4> splitPointDynamicStateUVs;
        
        public float smoothEdgeThickness = 1f;

        [Header("Baking")]
        [Tooltip("Is the positional data for this puddle baked in place, relative to the transform? Allows puddles to be used in prefabs or moulded on to shapes that aren't in the scene.")]
        public bool isBaked;
        [HideInInspector]
        [SerializeField]
        private byte[] serialisedState;
        /// <summary>
        /// Three 4-byte floats per vertex.
        /// </summary>
        public const int sizeOfEachVertexForSerialisation = 12;
        public const int serialisationVersion = 0;
        private bool projectedAndUnbakedWarned;
        
        /// <summary>
        /// Sizes a grid of instance slots over the polygon's bounding box at the chosen spacing,
        /// shrinks it to about 10000 instances at most, then binds textures and constants to a
        /// per-puddle copy of the transform compute shader and fills the indirect args. It binds
        /// the outputs of SetupRenderTextures, SetupDepthTexture and SetupDepthCapture, so those
        /// must run first.
        /// </summary>
        void SetupInstanceData()
        {
            // e.g. Grid is 8x8 but spacing is 4 meters, instance grid will be 2x2
            var gridExtent = maxExtent - minExtent;
            var instanceGridSizeNotFlat = (int2)math.ceil(gridExtent / (float2) selectedInstanceSpacing);
            instanceGridSize = math.max(instanceGridSizeNotFlat, 1);

            // Each axis is scaled by the square root so the total scales by the factor. For
            // example, 200x200 = 40000 slots gives a factor of 0.25 and an axis scale of 0.5, so
            // the grid becomes 100x100 = 10000.
            float shrinkFactor = math.min(1f, 10000f / (instanceGridSize.x * instanceGridSize.y));
            instanceGridSize = (int2)((float2)instanceGridSize * math.sqrt(shrinkFactor));

            instanceCount = instanceGridSize.x * instanceGridSize.y;

            // set instance transform properties
            if (instanceTransformsBuffer != null)
            {
                instanceTransformsBuffer.Dispose();
                instanceTransformsBuffer = null;
            }

            // 16 floats make one 4x4 transform per instance. The Append type lets the shader emit
            // a variable number of instances.
            instanceTransformsBuffer = new ComputeBuffer(instanceCount, 16 * sizeof(float), ComputeBufferType.Append);
            instanceSize = selectedInstanceMesh.bounds.size;
            // A per-puddle copy, because buffer and constant bindings are stored on the shader
            // object and would otherwise be shared between puddles.
            instanceTransformsCompute = UnityEngine.Object.Instantiate<ComputeShader>(Resources.Load<ComputeShader>("SedimentPuddleTransforms"));
            instanceTransformsCompute.name = gameObject.name + ".instanceTransformsCompute";
            instanceTransformsCompute.SetBuffer(0, "_InstanceTransformsBuffer", instanceTransformsBuffer);
            instanceTransformsCompute.SetVector("_InstanceGridSize", new Vector2((float)instanceGridSize.x, (float)instanceGridSize.y));
            instanceTransformsCompute.SetVector("_Spacing", selectedInstanceSpacing);
            instanceTransformsCompute.SetVector("_Center", (Vector2)math.lerp(minExtent, maxExtent, 0.5f));
            instanceTransformsCompute.SetFloat("_Scale", selectedInstanceScale);
            instanceTransformsCompute.SetTexture(0, "_DataTexture", dataTexture);
            instanceTransformsCompute.SetTexture(0, "_SdfTexture", sdfFromTexture.result);
            instanceTransformsCompute.SetTexture(0, "_DepthTexture", depthTexture);
            instanceTransformsCompute.SetFloat("_SdfScale", sdfScale);
            instanceTransformsCompute.SetVector("_DepthRange", depthRange);
            instanceTransformsCompute.SetInt("_ProjectToSurface", projectToSurface ? 1 : 0);
            instanceTransformsCompute.SetMatrix("_DataTextureToLocalMatrix", puddleToNDCMatrix);
            instanceTransformsCompute.SetFloat("_FreezeMeltAnimationMaxTime", freezeMeltAnimationMaxTime);
            instanceTransformsCompute.SetFloat("_Height", selectedHeight);
            instanceTransformsCompute.SetVector("_InstanceSize", instanceSize);
            instanceTransformsCompute.SetVector("_SdfTexture_TexelSize", new Vector4(1f / sdfFromTexture.result.width, 1f / sdfFromTexture.result.height, sdfFromTexture.result.width, sdfFromTexture.result.height));
            instanceTransformsCompute.SetTexture(0, "_GradientNoiseTexture", Resources.Load<Texture2D>("grad-noise-tile"));
            instanceTransformsCompute.SetInt("_EnableLods", enableDensityLods ? 1 : 0);
            instanceTransformsCompute.SetFloat("_LodScale", densityLodScale);
            instanceTransformsCompute.SetFloat("_LodBias", densityLodBias);

            {
                var texture = Resources.Load<Texture2D>("grad-noise-tile");
                instanceTransformsCompute.SetTexture(0, "_GradientNoiseTexture", texture);
            }

            instanceTransformsCompute.GetKernelThreadGroupSizes(0, out var tgx, out var tgy, out var tgz);
            // Thread groups are grid size divided by group size, rounded up; a 100x100 grid with
            // 8x8 groups gives 13x13.
            instanceTransformsComputeThreadGroups = (int2)math.ceil((float2)instanceGridSize / (new float2(tgx, tgy)));
            
            // create indirect instanced rendering buffer
            if (argsBuffer != null)
            {
                argsBuffer.Dispose();
                argsBuffer = null;
            }
            // Five args in order: index count, instance count, start index, base vertex and start
            // instance, the last left at 0. The instance count is overwritten on the GPU each
            // frame by CopyCount.
            argsBuffer = new ComputeBuffer(1, args.Length * sizeof(uint), ComputeBufferType.IndirectArguments);
            args[0] = (uint) selectedInstanceMesh.GetIndexCount(0); //index count per instance
            args[1] = (uint) instanceCount; //instance count
            args[2] = selectedInstanceMesh.GetIndexStart(0); //start index location
            args[3] = selectedInstanceMesh.GetBaseVertex(0); //base vertex location
            argsBuffer.SetData(args);
        }

        void DisposeInstanceData()
        {
            if (instanceTransformsBuffer != null)
            {
                instanceTransformsBuffer.Dispose();
                instanceTransformsBuffer = null;
            }
            if (argsBuffer != null)
            {
                argsBuffer.Dispose();
                argsBuffer = null;
            }
            if (instanceTransformsCompute)
            {
                SedimentUtil.DestroyObjectAppropriately(instanceTransformsCompute);
                instanceTransformsCompute = null;
            }
        }

        /// <summary>
        /// Resets the append counter, dispatches, then copies the number of appended matrices into
        /// args at byte offset 4 (the instance count), so the draw uses exactly the instances the
        /// shader emitted. The camera position is passed so the shader can vary instances per
        /// camera.
        /// </summary>
        void ComputeInstanceData(Camera camera)
        {
            instanceTransformsCompute.SetFloat(prop_PuddleTime, Time.time);
            instanceTransformsCompute.SetMatrix(prop_LocalToWorld, transform.localToWorldMatrix);
            instanceTransformsCompute.SetMatrix(prop_WorldToLocal, transform.worldToLocalMatrix);
            instanceTransformsCompute.SetVector(prop_CameraPosition, camera.transform.position);
            instanceTransformsBuffer.SetCounterValue(0);
            instanceTransformsCompute.Dispatch(0, instanceTransformsComputeThreadGroups.x, instanceTransformsComputeThreadGroups.y, 1);

            // set counter
            ComputeBuffer.CopyCount(instanceTransformsBuffer, argsBuffer, sizeof(uint));
        }
        
        /// <summary>
        /// Creates a square power-of-two texture covering the larger polygon extent plus 10%. The
        /// command buffer is recorded once here and replayed by RenderDataTextures whenever data
        /// changes. sdfScale is metres per texel, about 0.17 for 11 m over 64 pixels.
        /// </summary>
        void SetupRenderTextures()
        {
            textureWorldSize = math.cmax(maxExtent - minExtent);
            textureWorldSize *= 1.1f;
            textureSize = math.ceilpow2((int) math.ceil(textureWorldSize * pixelsPerMeter));

            dataTexture = new RenderTexture(textureSize, textureSize, 0, RenderTextureFormat.ARGB32);
            dataTexture.name = "SedimentPuddle dataTexture";
            dataTexture.useMipMap = true;
            dataTextureTarget = new RenderTargetIdentifier(dataTexture);

            dataTextureCommands = new CommandBuffer {name = $"SedimentPuddleRenderMeshToTexture ({gameObject.name})"};

            sdfFromTexture = new SdfFromTexture(dataTexture);
            sdfScale = textureWorldSize / textureSize;
            dataTextureMaterialProps = new MaterialPropertyBlock();
            // The data texture material receives the node spacing as StepMultiplier.
            dataTextureMaterialProps.SetFloat("StepMultiplier", minDistanceBetweenPoints);
            float3 oneOverTextureWorldSize = new float3(1f, 1f, 1f) / textureWorldSize;

            // Built right to left: centre on the mesh bounds, scale by 2 / textureWorldSize with Z
            // flipped, rotate -90 degrees about X so local XZ becomes XY, then flatten Z. The
            // bounds centre lands at (0, 0), and a point half of textureWorldSize along +X lands
            // at x = 1.
            puddleToNDCMatrix = Matrix4x4.Translate(-surfaceMesh.bounds.center);
            puddleToNDCMatrix = Matrix4x4.Scale(oneOverTextureWorldSize * new float3(1f, 1f, -1f) * 2f) * puddleToNDCMatrix;
            puddleToNDCMatrix = Matrix4x4.Rotate(Quaternion.Euler(-90f, 0f, 0f)) * puddleToNDCMatrix;
            puddleToNDCMatrix = Matrix4x4.Scale(new Vector3(1f, 1f, 0f)) * puddleToNDCMatrix;

            dataTextureCommands.Clear();
            dataTextureCommands.SetRenderTarget(dataTextureTarget);
            dataTextureCommands.ClearRenderTarget(true, true, Color.clear);
            // Shader pass -1 draws every pass of the material with the property block.
            dataTextureCommands.DrawMesh(surfaceMesh, puddleToNDCMatrix, selectedDataTextureMaterial, 0, -1, dataTextureMaterialProps);
        }

        void DisposeRenderTextures()
        {
            if (sdfFromTexture != null) { sdfFromTexture.Dispose(); sdfFromTexture = null; }
            if (dataTexture != null) { dataTexture.Release(); SedimentUtil.DestroyObjectAppropriately(dataTexture); dataTexture = null; }
            if (dataTextureCommands != null) { dataTextureCommands.Release(); dataTextureCommands = null; }
        }

        void SetupMaterialProps()
        {
            instanceMaterialProps = new MaterialPropertyBlock();
            instanceMaterialProps.SetBuffer("_TransformBuffer", instanceTransformsBuffer);
            instanceMaterialProps.SetTexture("_DataTexture", dataTexture);
            instanceMaterialProps.SetTexture("_SdfTexture", sdfFromTexture.result);
            instanceMaterialProps.SetTexture("_DepthTexture", depthTexture);
            instanceMaterialProps.SetFloat("_SdfScale", sdfScale);
            instanceMaterialProps.SetVector("_DepthRange", depthRange);
            instanceMaterialProps.SetInt("_ProjectToSurface", projectToSurface ? 1 : 0);
            instanceMaterialProps.SetMatrix("_DataTextureToLocalMatrix", puddleToNDCMatrix);
            instanceMaterialProps.SetFloat("_FreezeMeltAnimationMaxTime", freezeMeltAnimationMaxTime);
            instanceMaterialProps.SetFloat("_Height", selectedHeight);
            instanceMaterialProps.SetVector("_InstanceSize", instanceSize);
            instanceMaterialProps.SetFloat("_SmoothEdgeThickness", smoothEdgeThickness);
            instanceMaterialProps.SetVector("_DepthRange", depthRange);
            debugMaterialProps = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Copies the capture into a CPU-readable Texture2D by reading pixels from the temporarily
        /// active render target, restoring the previous target afterwards. Bake calls it so
        /// SerialiseState can read raw bytes. It does nothing until a capture has run.
        /// </summary>
        void CreateDepthTexture2DFromDepthRenderTexture()
        {
            if (depthCaptured)
            {
                var savedRenderTexture = RenderTexture.active;
                RenderTexture.active = depthRenderTexture;
                depthTexture2D = new Texture2D(depthRenderTexture.width, depthRenderTexture.height, TextureFormat.ARGB32, depthRenderTexture.mipmapCount, false);
                depthTexture2D.ReadPixels(new Rect(0, 0, depthTexture2D.width, depthTexture2D.height), 0, 0);
                depthTexture2D.Apply();
                RenderTexture.active = savedRenderTexture;
            }
        }
        
        /// <summary>
        /// In capture mode a render texture with a depth buffer is made. Otherwise an unbaked
        /// puddle gets a 1x1 placeholder so shaders always have a texture, and a baked one keeps
        /// what DeserialiseState loaded.
        /// </summary>
        void SetupDepthTexture()
        {
            if (doDepthCapture)
            {
                depthRenderTexture = new RenderTexture(textureSize, textureSize, 8, RenderTextureFormat.ARGB32);
                depthRenderTexture.name = "SedimentPuddle depthRenderTexture";
                depthRenderTexture.useMipMap = true;
            }
            else
            {
                if (!isBaked)
                {
                    depthTexture2D = new Texture2D(1, 1, TextureFormat.ARGB32, false, false);
                }
            }
        }
        
        void DisposeDepthTexture()
        {
            if (depthRenderTexture != null) { depthRenderTexture.Release(); SedimentUtil.DestroyObjectAppropriately(depthRenderTexture); depthRenderTexture = null; }
            if (!isBaked && depthTexture2D != null) { SedimentUtil.DestroyObjectAppropriately(depthTexture2D); depthTexture2D = null; }
        }

        void SetupDepthCapture()
        {
            const float maxDepthCaptureClippingDistance = 0f;
            // Places the far plane just below the mesh. With a bounds centre y of 0 and an extent
            // of 1 this gives 1.11, so depthRange is (-1.11, 0).
            float minDistance = -surfaceMesh.bounds.center.y + surfaceMesh.bounds.extents.y * 1.1f + 0.01f;
            depthRange = new Vector2(-minDistance, -maxDepthCaptureClippingDistance);
            
            // depthRange is computed even without capturing because shaders always receive it.
            if (!doDepthCapture) return;
            
            if (depthCapture == null)
            {
                depthCapture = new DepthCapture(depthRenderTexture);
                depthCapture.orthographic = true;
            }
            else
            {
                depthCapture.texture = depthRenderTexture;
            }
            depthCaptured = false;
        }
        
        /// <summary>
        /// Centres an orthographic capture on the mesh's XZ bounds, sized to the same square as the
        /// data texture. The Sediment render layer is removed from the culling mask so the puddle's
        /// own instances are not captured.
        /// </summary>
        void UpdateDepthCapture()
        {
            // Unity's overloaded bool turns false for a destroyed component.
            if (!this) return;
            if (!surfaceMesh) return;
            if (!doDepthCapture) return;
            Vector3 minExtent = transform.position + transform.right * surfaceMesh.bounds.min.x + transform.forward * surfaceMesh.bounds.min.z;
            Vector3 maxExtent = transform.position + transform.right * surfaceMesh.bounds.max.x + transform.forward * surfaceMesh.bounds.max.z;
            depthCapture.position = Vector3.Lerp(minExtent, maxExtent, 0.5f);
            depthCapture.rotation = transform.rotation;
            depthCapture.nearClipPlane = -depthRange.y;
            depthCapture.farClipPlane = -depthRange.x;
            depthCapture.aspect = 1;
            depthCapture.orthographicSize = textureWorldSize / 2;
            depthCapture.cullingMask = (int) surfaceProjectionDepthRenderMask & ~(1 << renderLayer);
            depthCapture.Capture();
            depthCaptured = true;
        }

        void DisposeDepthCapture()
        {
            if (depthCapture != null) { depthCapture.Dispose(); depthCapture = null; }
        }

        /// <summary>
        /// Every override falls back to its SedimentSettings counterpart when unset.
        /// </summary>
        void SelectRendererResources()
        {
            selectedDebugMaterial = overrideDebugMaterial != null ? overrideDebugMaterial : SedimentSettings.instance.sedimentPuddleDebugMaterial;
            selectedInstanceMaterial = overrideInstanceMaterial != null ? overrideInstanceMaterial : SedimentSettings.instance.sedimentPuddleInstanceMaterial;
            selectedInstanceMesh = overrideInstanceMesh != null ? overrideInstanceMesh : SedimentSettings.instance.sedimentPuddleInstanceMesh;
            selectedInstanceScale = overrideInstancePlacement ? overrideInstanceScale : SedimentSettings.instance.sedimentPuddleInstanceScale;
            selectedInstanceSpacing = overrideInstancePlacement ? overrideInstanceSpacing : SedimentSettings.instance.sedimentPuddleInstanceSpacing;
            selectedHeight = evaluatedHeight;
            selectedDataTextureMaterial = overrideDataTextureMaterial != null ? overrideDataTextureMaterial : SedimentSettings.instance.sedimentPuddleDataTextureMaterial;
        }

        /// <summary>
        /// Order matters: textures, then depth texture, then capture, then instance data, then
        /// material properties, each binding what the earlier steps made. Without a Sediment layer
        /// an error is logged and RenderVisuals later draws nothing.
        /// </summary>
        void SetupRenderer()
        {
            SedimentChunkGradientController.OnGradientChanged += UpdateGlowGradient;

            renderLayer = LayerMask.NameToLayer("Sediment");
            if (renderLayer < 0)
            {
                Debug.LogError( "'Sediment' layer is missing, please add a 'Sediment' layer to the project");
            }

            SelectRendererResources();
            SetupRenderTextures();
            SetupDepthTexture();
            SetupDepthCapture();
            SetupInstanceData();
            SetupMaterialProps();
            
            MarkRendererDataForUpdate();
        }

        void TearDownRenderer()
        {
            SedimentChunkGradientController.OnGradientChanged -= UpdateGlowGradient;
            
            debugMaterialProps = null;
            dataTextureMaterialProps = null;
            instanceMaterialProps = null;

            DisposeDepthCapture();
            DisposeDepthTexture();
            DisposeRenderTextures();
            DisposeInstanceData();
        }

        /// <summary>
        /// Rebuilds textures and instance data after an edit without resubscribing to gradient
        /// events. The existing capture object is kept, and SetupDepthCapture points it at the new
        /// texture.
        /// </summary>
        void OnRefreshRenderer()
        {
            DisposeDepthTexture();
            DisposeRenderTextures();
            DisposeInstanceData();
            SelectRendererResources();
            SetupRenderTextures();
            SetupDepthTexture();
            SetupDepthCapture();
            SetupInstanceData();
            SetupMaterialProps();

            MarkRendererDataForUpdate();
        }

        void OnUpdateRenderer()
        {
            // Captures once after each setup, on the next Update.
            if (!depthCaptured) UpdateDepthCapture();
        }

        void StartRendering()
        {
            // Called only from the edit-mode branch of OnEnable; the callback draws through
            // RenderVisuals for each camera.
            renderCallback = new CameraDrawCallback(gameObject, VisualsCameraBeginsRendering);
        }
        void StopRendering()
        {
            renderCallback?.Stop();
        }

        /// <summary>
        /// Both jobs read the back buffer after freeze/melt; one writes per-node UVs and the other
        /// per-slot UVs. They write different arrays, so they run side by side on the same
        /// dependency.
        /// </summary>
        private JobHandle ScheduleRendererUpdateJobs(JobHandle dependency)
        {
            updateMeshFillUVsJob.dynamicStateUVs = pointDynamicStateUVs;
            updateMeshFillUVsJob.nodeDynamicStates = nodeDynamicStatesDoubleBuffer.backBuffer;
            updateSplitFillUVsJob.nodeDynamicStates = nodeDynamicStatesDoubleBuffer.backBuffer; 
            updateSplitFillUVsJob.splitDynamicStateUVs = splitPointDynamicStateUVs; 
            updateSplitFillUVsJob.triangulationHalfEdges = triangulationHalfEdges;

            var fillUV_JobHandle = updateMeshFillUVsJob.Schedule(nodeDynamicStatesDoubleBuffer.backBuffer.Length, 32, dependency);
            var splitFillUV_JobHandle = updateSplitFillUVsJob.Schedule(splitPointDynamicStateUVs.Length, 32, dependency);

            return JobHandle.CombineDependencies(fillUV_JobHandle, splitFillUV_JobHandle);
        }

        private void MarkRendererDataForUpdate()
        {
            rendererDataNeedsUpdate = true;
        }

        /// <summary>
        /// The UV jobs run every frame, but uploading UVs and redrawing the data texture and
        /// distance field happen only when something marked the data dirty.
        /// </summary>
        private void CompleteRendererUpdateJobs()
        {
            if (rendererDataNeedsUpdate)
            {
                surfaceMesh.SetUVs(1, splitPointDynamicStateUVs);
                // Keeps the CPU copy so SetUVs can run again on the next update.
                surfaceMesh.UploadMeshData(markNoLongerReadable : false);
                RenderDataTextures();
                rendererDataNeedsUpdate = false;
            }
        }

        void RenderDataTextures()
        {
            if (!enableRendering || dataTextureCommands == null || sdfFromTexture == null) return;
            Graphics.ExecuteCommandBuffer(dataTextureCommands);
            sdfFromTexture.Update(4);
        }

        [BurstCompile]
        private struct UpdateMeshFillUVsJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<NodeDynamicState> nodeDynamicStates;

            [WriteOnly]
            public NativeArray<float4> dynamicStateUVs;

            public void Execute(int index)
            {
                var state = nodeDynamicStates[index];

                dynamicStateUVs[index] = new float4(
                    state.fill, 
                    state.frozenAmount,
                    state.freezeMeltAnimation,
                    state.meltGlow);
            }
        }

        [BurstCompile]
        private struct UpdateSplitFillUVsJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<NodeDynamicState> nodeDynamicStates;

            [ReadOnly]
            public NativeArray<int> triangulationHalfEdges;

            [WriteOnly]
            public NativeArray<float4> splitDynamicStateUVs;

            /// <summary>
            /// Removed slots are skipped and keep their previous values.
            /// </summary>
            public void Execute(int index)
            {
                int pointIndex = triangulationHalfEdges[index];

                if (pointIndex >= 0)
                {
                    var state = nodeDynamicStates[pointIndex];

                    splitDynamicStateUVs[index] = new float4(
                        state.fill,
                        state.frozenAmount,
                        state.freezeMeltAnimation,
                        state.meltGlow);
                }
            }
        }

        /// <summary>
        /// Static scratch array shared by every puddle for plane calculation.
        /// </summary>
        static Plane[] frustumPlanes = new Plane[6];

        /// <summary>
        /// Conservative culling: transforms the eight corners of the local box to world space and
        /// rejects it only when every corner lies outside one frustum plane. GetSide returns true
        /// on the normal's side, which faces into the frustum.
        /// </summary>
        static bool AreLocalBoundsInsideFrustum(Camera camera, Bounds bounds, Matrix4x4 localToWorld)
        {
            GeometryUtility.CalculateFrustumPlanes(camera, frustumPlanes);

            float3 localBoundsCenter = bounds.center;
            float3 localBoundsExtents = bounds.extents;
            
            for (int i = 0; i < 6; i += 1)
            {
                bool insideThisPlane = false;
                {
                    if (frustumPlanes[i].GetSide(localToWorld.MultiplyPoint(localBoundsCenter + localBoundsExtents * new float3(1f, 1f, 1f)))) insideThisPlane = true;
                    if (frustumPlanes[i].GetSide(localToWorld.MultiplyPoint(localBoundsCenter + localBoundsExtents * new float3(-1f, 1f, 1f)))) insideThisPlane = true;
                    if (frustumPlanes[i].GetSide(localToWorld.MultiplyPoint(localBoundsCenter + localBoundsExtents * new float3(1f, -1f, 1f)))) insideThisPlane = true;
                    if (frustumPlanes[i].GetSide(localToWorld.MultiplyPoint(localBoundsCenter + localBoundsExtents * new float3(1f, 1f, -1f)))) insideThisPlane = true;
                    if (frustumPlanes[i].GetSide(localToWorld.MultiplyPoint(localBoundsCenter + localBoundsExtents * new float3(1f, -1f, -1f)))) insideThisPlane = true;
                    if (frustumPlanes[i].GetSide(localToWorld.MultiplyPoint(localBoundsCenter + localBoundsExtents * new float3(-1f, 1f, -1f)))) insideThisPlane = true;
                    if (frustumPlanes[i].GetSide(localToWorld.MultiplyPoint(localBoundsCenter + localBoundsExtents * new float3(-1f, -1f, 1f)))) insideThisPlane = true;
                    if (frustumPlanes[i].GetSide(localToWorld.MultiplyPoint(localBoundsCenter + localBoundsExtents * new float3(-1f, -1f, -1f)))) insideThisPlane = true;
                }
                if (!insideThisPlane)
                {
                    return false;
                }
            }

            return true;
        }

        void VisualsCameraBeginsRendering(ScriptableRenderContext renderContext, Camera camera)
        {
            RenderVisuals(camera);
        }

        /// <summary>
        /// Ignores changes from other controllers. RenderVisuals also calls it before every draw so
        /// the material follows the controller each frame.
        /// </summary>
        void UpdateGlowGradient(SedimentChunkGradientController gradientController)
        {
            if (this.gradientController != null && this.gradientController == gradientController)
            {
                instanceMaterialProps.SetVector("_GradientBasePoint", gradientController.transform.position);
                instanceMaterialProps.SetVector("_GradientEndPoint", gradientController.transform.TransformPoint(gradientController.gradientEndPointOffset));
            }
        }

        /// <summary>
        /// Skips drawing when there is no mesh, no Sediment layer, or the raised local bounds are
        /// off-camera. Otherwise it runs the compute pass and issues one indirect instanced draw
        /// limited to this camera.
        /// </summary>
        internal void RenderVisuals(Camera camera)
        {
            if (surfaceMesh == null || renderLayer < 0) return;

            if (!AreLocalBoundsInsideFrustum(camera, localBounds, transform.localToWorldMatrix))
                return;

            if (selectedInstanceMesh != null && selectedInstanceMaterial != null && instanceTransformsBuffer != null)
            {
                ComputeInstanceData(camera);
                instanceMaterialProps.SetMatrix(prop_LocalToWorld, transform.localToWorldMatrix);
                instanceMaterialProps.SetMatrix(prop_WorldToLocal, transform.worldToLocalMatrix);
                instanceMaterialProps.SetFloat(prop_PuddleTime, Time.time);
                UpdateGlowGradient(gradientController);
                Graphics.DrawMeshInstancedIndirect(selectedInstanceMesh, 0, selectedInstanceMaterial, Bounding.LocalToWorldBounds(transform.localToWorldMatrix, localBounds), argsBuffer, 0, instanceMaterialProps, shadowCastingMode, receiveShadows, renderLayer, camera);
            }
        }

        /// <summary>
        /// Writes version, vertex positions and the depth texture's size, mips and raw bytes.
        /// GetBuffer returns the whole internal buffer, which can be longer than what was written;
        /// DeserialiseState reads by the stored counts, so trailing bytes are ignored.
        /// </summary>
        void SerialiseState()
        {
            var textureBuffer = depthTexture2D.GetRawTextureData();

            int surfaceProjectionDataLength = textureBuffer.Length;

            using (var memoryStream = new System.IO.MemoryStream(verticesNativeArray.Length * sizeOfEachVertexForSerialisation + surfaceProjectionDataLength))
            using (var binaryWriter = new System.IO.BinaryWriter(memoryStream))
            {
                // The version comes first so mismatched data is rejected before any other field is
                // read.
                binaryWriter.Write(serialisationVersion);
                
                int serializedVertexCount = verticesNativeArray.Length;
                binaryWriter.Write(serializedVertexCount);
                for (int i = 0; i < serializedVertexCount; i += 1)
                {
                    var vertex = verticesNativeArray[i];
                    binaryWriter.Write(vertex.x);
                    binaryWriter.Write(vertex.y);
                    binaryWriter.Write(vertex.z);
                }

                binaryWriter.Write(depthTexture2D.width);
                binaryWriter.Write(depthTexture2D.height);
                binaryWriter.Write(depthTexture2D.mipmapCount);
                
                binaryWriter.Write(surfaceProjectionDataLength);
                binaryWriter.Write(textureBuffer);

                serialisedState = memoryStream.GetBuffer();
            }
        }

        /// <summary>
        /// Returns false and clears isBaked on a version mismatch or zero vertices, so the caller
        /// regenerates. On success it replaces verticesNativeArray, creates the depth texture if
        /// none exists, and loads it.
        /// </summary>
        bool DeserialiseState()
        {
            using (var memoryStream = new System.IO.MemoryStream(serialisedState))
            using (var binaryReader = new System.IO.BinaryReader(memoryStream))
            {
                int version = binaryReader.ReadInt32();
                if (version != serialisationVersion)
                {
                    isBaked = false;
                    return false;
                }
                
                int serializedVertexCount = binaryReader.ReadInt32();
                if (serializedVertexCount > 0)
                {
                    if (verticesNativeArray.IsCreated) verticesNativeArray.Dispose();
                    verticesNativeArray = new NativeArray<float3>(serializedVertexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

                    for (int i = 0; i < serializedVertexCount; i += 1)
                    {
                        float x = binaryReader.ReadSingle();
                        float y = binaryReader.ReadSingle();
                        float z = binaryReader.ReadSingle();
                        verticesNativeArray[i] = new float3(x, y, z);
                    }

                    int textureWidth = binaryReader.ReadInt32();
                    int textureHeight = binaryReader.ReadInt32();
                    int textureMipmapCount = binaryReader.ReadInt32();
                    int textureBufferLength = binaryReader.ReadInt32();
                    byte[] textureBuffer = binaryReader.ReadBytes(textureBufferLength);

                    if (!depthTexture2D)
                        depthTexture2D = new Texture2D(textureWidth, textureHeight, TextureFormat.ARGB32, textureMipmapCount, linear: false);

                    depthTexture2D.LoadRawTextureData(textureBuffer);
                    depthTexture2D.Apply();
                }
                else
                {
                    isBaked = false;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The capture must be copied into depthTexture2D before SerialiseState reads its bytes.
        /// Once isBaked is set, doDepthCapture becomes false.
        /// </summary>
        public void Bake()
        {
            if (!isBaked)
            {
                CreateDepthTexture2DFromDepthRenderTexture();
                SerialiseState();
                isBaked = true;
            }
        }

        /// <summary>
        /// Drops the stored data and recreates the placeholder depth texture and capture setup for
        /// the unbaked state.
        /// </summary>
        public void Unbake()
        {
            if (isBaked)
            {
                serialisedState = null;
                isBaked = false;

                SetupDepthTexture();
                SetupDepthCapture();

                projectedAndUnbakedWarned = false;
            }
        }

        #endregion
        #region Simulation & Render

        /// <summary>
        /// Drain applies only to liquid nodes in UpdateFillInDynamicStateJob; frozen nodes keep
        /// their fill.
        /// </summary>
        [Min(0f)]
        [Header("Simulation")]
        [Tooltip("How much of each node's fill drains away per second. Nodes' fill is measured from 0-1, so a value of 1 will drain a totally full node in one second")]
        public float amountToDrainPerSecond;

        private InitialiseStaticStatesJob initialiseStaticStatesJob;
        private InitialiseDynamicStatesJob initialiseDynamicStatesJob;
        private CopyStateIntoAccumulatorsJob copyStateIntoAccumulatorsJob;
        private SpreadOverfilledNodesJob spreadOverfilledNodesJob;
        private UpdateFillInDynamicStateJob updateFillInDynamicStateJob;
        private CalculateTotalFillInPuddleJob calculateTotalFillInPuddleJob;
        private ResetFillRequestBufferJob resetFillRequestBufferJob;
        /// <summary>
        /// Per-node position, area and index, written once per rebuild by RefreshStaticStates.
        /// </summary>
        private NativeArray<NodeStaticState> nodeStaticStates;
        private NativeArray<float3> nodeWorldSpacePositionsNativeArray;
        /// <summary>
        /// The active buffer holds the current state for queries. Simulation writes the next state
        /// into the back buffer, and CompleteSimulationUpdateJobs swaps them.
        /// </summary>
        private NativeArrayDoubleBuffer<NodeDynamicState> nodeDynamicStatesDoubleBuffer;
        /// <summary>
        /// AddFillToNode writes into the active side; each simulation update swaps, consumes the
        /// back side and zeroes it.
        /// </summary>
        private NativeArrayDoubleBuffer<float> nodeFillRequestDoubleBuffer;
        /// <summary>
        /// Public per-node fill requests that jobs can add to directly. They are folded in with the
        /// buffered requests and reset after each completion.
        /// </summary>
        private NativeAccumulatorFloatArray _nodeFillRequestAccumulators;
        /// <summary>
        /// Node index to one record per neighbouring node, built in SetUpSimulation for spreading
        /// and island search.
        /// </summary>
        private NativeParallelMultiHashMap<int, HalfEdgeStaticState> edgeMap;
        /// <summary>
        /// Working fill for this frame: current fill plus requests, then adjusted by spreading,
        /// before being written to the next state.
        /// </summary>
        private NativeAccumulatorFloatArray nodeFillAccumulators;
        private NativeAccumulatorFloat totalFillAccumulator;
        private NativeAccumulatorInt nodesWithFillChangeAccumulator;
        private bool dynamicStatesRequireRefresh;
        private JobHandle jobResultHandle;

        public float totalFill { get; private set; }

        public NativeArray<NodeStaticState> nodeStaticStateContainer => nodeStaticStates;
        public NativeArray<float3> nodeWorldSpacePositions => nodeWorldSpacePositionsNativeArray;
        public NativeAccumulatorFloatArray nodeFillRequestAccumulators => _nodeFillRequestAccumulators;

        /// <summary>
        /// Computes node positions and areas synchronously from vertices and the filtered half-edge
        /// data.
        /// </summary>
        private void RefreshStaticStates()
        {
            initialiseStaticStatesJob.vertices = verticesNativeArray;
            initialiseStaticStatesJob.nodeStaticStates = nodeStaticStates;
            initialiseStaticStatesJob.halfEdges = triangulationHalfEdges;
            initialiseStaticStatesJob.pointIdToHalfEdgeIdNativeArray = pointIdToHalfEdgeIdNativeArray;
            initialiseStaticStatesJob.adjacentHalfEdges = triangulationAdjacentHalfEdges;
            initialiseStaticStatesJob.Schedule(simulationNodeCount, 32).Complete();
        }

        private void MarkDynamicStatesForRefresh()
        {
            dynamicStatesRequireRefresh = true;
        }

        /// <summary>
        /// Initial fill comes from startFilled shaped by the snapshot sculptors, and the frozen
        /// amount from startFrozen. Both buffers are written, so the next swap cannot expose old
        /// state.
        /// </summary>
        private JobHandle ScheduleRefreshDynamicStates(JobHandle dependency = default)
        {
            float initialFill = startFilled ? 1 : 0;
            float initialFrozenAmount = startFrozen ? 1 : 0;

            initialiseDynamicStatesJob.initialFill = initialFill;
            initialiseDynamicStatesJob.initialFrozenAmount = initialFrozenAmount;
            initialiseDynamicStatesJob.snapshotSculptors = currentSnapshotSculptors.AsArray();
            initialiseDynamicStatesJob.nodeStaticStates = nodeStaticStates;
            initialiseDynamicStatesJob.nodeDynamicStatesA = nodeDynamicStatesDoubleBuffer.activeBuffer;
            initialiseDynamicStatesJob.nodeDynamicStatesB = nodeDynamicStatesDoubleBuffer.backBuffer;

            return initialiseDynamicStatesJob.Schedule(simulationNodeCount, 32);
        }

        private void RefreshDynamicStates()
        {
            JobHandle handle = default;
            handle = ScheduleRefreshDynamicStates(handle);
            handle.Complete();
        }

        /// <summary>
        /// Synchronous, and rerun in play mode whenever the transform moves.
        /// </summary>
        private void RefreshWorldSpacePositions()
        {
            var job = new InitialiseWorldSpacePositionsJob
            {
                nodeStaticStates = nodeStaticStates,
                puddleLocalToWorldMat = transform.localToWorldMatrix,
                worldSpacePositions = nodeWorldSpacePositionsNativeArray
            };
            var jobHandle = job.Schedule(simulationNodeCount, 32);
            jobHandle.Complete();
        }

        /// <summary>
        /// Reallocates every per-node container for the current node count. Static states come
        /// first because the dynamic-state job reads their positions, and the sculptor list is
        /// refreshed just before that job. The edge map is sized to the slot count, since each
        /// half-edge adds at most one record.
        /// </summary>
        private void SetUpSimulation()
        {
            if (nodeStaticStates.IsCreated) nodeStaticStates.Dispose();
            nodeStaticStates = new NativeArray<NodeStaticState>(simulationNodeCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            if (nodeWorldSpacePositionsNativeArray.IsCreated)
                nodeWorldSpacePositionsNativeArray.Dispose();
            nodeWorldSpacePositionsNativeArray = new NativeArray<float3>(simulationNodeCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            nodeDynamicStatesDoubleBuffer?.Dispose();
            nodeDynamicStatesDoubleBuffer = new NativeArrayDoubleBuffer<NodeDynamicState>(simulationNodeCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            nodeFillRequestDoubleBuffer?.Dispose();
            nodeFillRequestDoubleBuffer = new NativeArrayDoubleBuffer<float>(simulationNodeCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            if (!_nodeFillRequestAccumulators.IsCreated) _nodeFillRequestAccumulators = new NativeAccumulatorFloatArray(simulationNodeCount, Allocator.Persistent);
            if (!totalFillAccumulator.isCreated) totalFillAccumulator = new NativeAccumulatorFloat(Allocator.Persistent);
            else totalFillAccumulator.Reset();
            
            if (!nodesWithFillChangeAccumulator.isCreated) nodesWithFillChangeAccumulator = new NativeAccumulatorInt(Allocator.Persistent);
            else nodesWithFillChangeAccumulator.Reset();

            if (nodeFillAccumulators.IsCreated) nodeFillAccumulators.Dispose();
            nodeFillAccumulators = new NativeAccumulatorFloatArray(simulationNodeCount, Allocator.Persistent);
            if (edgeMap.IsCreated) edgeMap.Dispose();
            edgeMap = new NativeParallelMultiHashMap<int, HalfEdgeStaticState>(filteredSplitVertexCount, Allocator.Persistent);

            RefreshStaticStates(); //only need to refresh static states when triangulation tidies
            UpdateSnapshotSculptorHierarchy();
            RefreshDynamicStates(); //only need to recalculate dynamic states when snapshot of puddle changes

            //calculate the world space positions
            {
                RefreshWorldSpacePositions();
            }

            //calculate the edge map for neighbour search lookup when sediment is spread
            {
                // For each node with a start half-edge, walks its fan and adds one record per
                // half-edge. The half-edge ends at the node, so its start node is a neighbour.
                // Indices are stored as short, so they only fit up to 32767.
                for (int i = 0; i < triangulation.Points.Length; i += 1)
                {
                    var pointIndex = pointIdToHalfEdgeIdNativeArray[i];
                    if (pointIndex != -1)
                    {
                        foreach (var halfEdgeIndex in FilteredEdgesAroundPoint(pointIndex))
                        {
                            if (halfEdgeIndex >= 0 && halfEdgeIndex < triangulationHalfEdges.Length)
                            {
                                int neighbourPointIndex = triangulationHalfEdges[halfEdgeIndex];
                                if (neighbourPointIndex >= 0 && neighbourPointIndex < triangulation.Points.Length)
                                {
                                    var halfEdgeStaticState = new HalfEdgeStaticState
                                    {
                                        nodeIndexA = (short)i,
                                        nodeIndexB = (short)neighbourPointIndex,
                                    };
                                    edgeMap.Add(i, halfEdgeStaticState);
                                }
                            }
                        }
                    }
                }
            }
        }

        private void TearDownSimulation()
        {
            if (edgeMap.IsCreated) edgeMap.Dispose();
            if (nodeFillAccumulators.IsCreated) nodeFillAccumulators.Dispose();
            if (totalFillAccumulator.isCreated) totalFillAccumulator.Dispose();
            if (nodesWithFillChangeAccumulator.isCreated) nodesWithFillChangeAccumulator.Dispose();
            if (_nodeFillRequestAccumulators.IsCreated) _nodeFillRequestAccumulators.Dispose();
            nodeDynamicStatesDoubleBuffer?.Dispose(); nodeDynamicStatesDoubleBuffer = null;
            nodeFillRequestDoubleBuffer?.Dispose(); nodeFillRequestDoubleBuffer = null;
            if (nodeWorldSpacePositionsNativeArray.IsCreated) nodeWorldSpacePositionsNativeArray.Dispose();
            if (nodeStaticStates.IsCreated) nodeStaticStates.Dispose();
        }

        void OnEnableSimulation()
        {
            SetUpSimulation();
        }

        void OnDisableSimulation()
        {
            TearDownSimulation();
        }

        /// <summary>
        /// Runs in dependency order: copy current fill plus pending requests into accumulators,
        /// spread excess from overfilled liquid nodes to lower neighbours, drain and write next
        /// states into the back buffer, sum total fill, then zero the consumed requests.
        /// </summary>
        private JobHandle ScheduleSimulationUpdateJobs(JobHandle dependency)
        {
            var handle = dependency;
            if (dynamicStatesRequireRefresh)
            {
                dynamicStatesRequireRefresh = false;
                handle = ScheduleRefreshDynamicStates(handle);
                MarkRendererDataForUpdate();
            }

            var dynamicStates = nodeDynamicStatesDoubleBuffer.activeBuffer;
            // Swapping first sends AddFillToNode calls made while the jobs run to the other
            // buffer, and the jobs consume the requests gathered since the previous swap.
            nodeFillRequestDoubleBuffer.SwapBuffers();
            var fillRequests = nodeFillRequestDoubleBuffer.backBuffer;

            copyStateIntoAccumulatorsJob.nodeDynamicStates = dynamicStates;
            copyStateIntoAccumulatorsJob.nodeFillRequestAccumulators = _nodeFillRequestAccumulators;
            copyStateIntoAccumulatorsJob.nodeFillRequests = fillRequests;
            copyStateIntoAccumulatorsJob.nodeFillAccumulators = nodeFillAccumulators;
            handle = copyStateIntoAccumulatorsJob.Schedule(dynamicStates.Length, 32, handle);

            // Spreading threshold equals the spacing. With spacing 1, a node holding 1.6 with 4
            // neighbours offers 0.15 to each, but only lower, liquid neighbours receive it.
            spreadOverfilledNodesJob.fillThreshold = minDistanceBetweenPoints;
            spreadOverfilledNodesJob.edgeMap = edgeMap;
            spreadOverfilledNodesJob.nodeDynamicStates = dynamicStates;
            spreadOverfilledNodesJob.nodeFillAccumulators = nodeFillAccumulators;
            handle = spreadOverfilledNodesJob.Schedule(dynamicStates.Length, 32, handle);

            // Reset on the main thread before the job that adds to it is scheduled.
            nodesWithFillChangeAccumulator.Reset();
            updateFillInDynamicStateJob.nodeFillAccumulators = nodeFillAccumulators;
            // Converted to a per-frame amount, e.g. 0.5 per second at 50 frames per second drains
            // 0.01.
            updateFillInDynamicStateJob.amountToDrainFromAllNodes = amountToDrainPerSecond * Time.deltaTime;
            updateFillInDynamicStateJob.activeDynamicStates = nodeDynamicStatesDoubleBuffer.activeBuffer;
            updateFillInDynamicStateJob.nextDynamicStates = nodeDynamicStatesDoubleBuffer.backBuffer;
            updateFillInDynamicStateJob.nodesWithFillChangeAccumulator = nodesWithFillChangeAccumulator;
            handle = updateFillInDynamicStateJob.Schedule(dynamicStates.Length, 32, handle);

            totalFillAccumulator.Reset();
            calculateTotalFillInPuddleJob.nodeDynamicStates = nodeDynamicStatesDoubleBuffer.backBuffer;
            calculateTotalFillInPuddleJob.result = totalFillAccumulator;
            handle = calculateTotalFillInPuddleJob.Schedule(dynamicStates.Length, 32, handle);

            resetFillRequestBufferJob.fillRequests = fillRequests;
            handle = resetFillRequestBufferJob.Schedule(simulationNodeCount, 32, handle);

            return handle;
        }

        /// <summary>
        /// The swap makes this frame's results active for queries. Request accumulators are reset
        /// only now that their values have been consumed.
        /// </summary>
        private void CompleteSimulationUpdateJobs()
        {
            nodeDynamicStatesDoubleBuffer.SwapBuffers();
            totalFill = totalFillAccumulator.value;
            if (nodesWithFillChangeAccumulator.value > 0)
            {
                MarkRendererDataForUpdate();
            }
            _nodeFillRequestAccumulators.Reset();
        }

        /// <summary>
        /// Synchronous re-initialisation that also uploads UVs and redraws textures; it replaces
        /// current fill with the sculpted initial state.
        /// </summary>
        public void RefreshSculptors()
        {
            UpdateSnapshotSculptorHierarchy();
            RefreshDynamicStates();
            MarkRendererDataForUpdate();

            JobHandle handle = default;
            handle = ScheduleRendererUpdateJobs(handle);
            handle.Complete();
            CompleteRendererUpdateJobs();
        }

        /// <summary>
        /// Dependency graph: simulation, then freeze/melt, then collision, islands and renderer
        /// side by side, with visual effects after the renderer. The combined handle is stored so
        /// CompleteUpdateJobs and OnValidate can wait on it.
        /// </summary>
        internal JobHandle ScheduleUpdateJobs(JobHandle dependency)
        {
            var simulationHandle = ScheduleSimulationUpdateJobs(dependency);
            var freezeMeltHandle = ScheduleFreezeMeltJobs(simulationHandle);
            var collisionHandle = ScheduleCollisionJobs(freezeMeltHandle);
            var islandsHandle = ScheduleIslandsJobs(freezeMeltHandle);
            var rendererHandle = ScheduleRendererUpdateJobs(freezeMeltHandle);
            var visualEffectsHandle = ScheduleVisualEffectsJobs(rendererHandle);
            var collisionAndIslandsHandle = JobHandle.CombineDependencies(collisionHandle, islandsHandle);
            jobResultHandle = JobHandle.CombineDependencies(collisionAndIslandsHandle, visualEffectsHandle);
            return jobResultHandle;
        }

        /// <summary>
        /// Waits once for everything, then does main-thread work. Simulation comes first because
        /// its swap makes the back buffer, which the other jobs also wrote, the active one.
        /// </summary>
        internal void CompleteUpdateJobs()
        {
            jobResultHandle.Complete();
            CompleteSimulationUpdateJobs();
            CompleteFreezeMeltJobs();
            CompleteCollisionJobs();
            CompleteIslandsJobs();
            CompleteRendererUpdateJobs();
            CompleteVisualEffectsJobs();
        }

        /// <summary>
        /// Red-channel byte above which the data texture counts as melting for melt particles, i.e.
        /// 63 out of 255.
        /// </summary>
        const byte kMeltParticleEmitThreshold = 63;

        [BurstCompile]
        private struct InitialiseStaticStatesJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<float3> vertices;

            [ReadOnly]
            public NativeArray<int> halfEdges;

            [ReadOnly]
            public NativeArray<int> adjacentHalfEdges;

            [ReadOnly]
            public NativeArray<int> pointIdToHalfEdgeIdNativeArray;

            [WriteOnly]
            public NativeArray<NodeStaticState> nodeStaticStates;

            /// <summary>
            /// The position is stored as half, so at distances of 64 to 128 units it can only step
            /// by 0.0625.
            /// </summary>
            unsafe public void Execute(int index)
            {
                float surfaceArea = TopologyJobUtils.CalculateAreaForNode(index, (int*)pointIdToHalfEdgeIdNativeArray.GetUnsafeReadOnlyPtr(), (float3*)vertices.GetUnsafeReadOnlyPtr(), (int*)halfEdges.GetUnsafeReadOnlyPtr(), (int*)adjacentHalfEdges.GetUnsafeReadOnlyPtr());
                
                nodeStaticStates[index] = new NodeStaticState
                {
                    localPosition = new half3(vertices[index]),
                    triangulationIndex = (short) index,
                    surfaceArea = (half)surfaceArea,
                };
            }
        }

        /// <summary>
        /// Gives each node a signed distance from the sculptors, then converts it into fill, so
        /// edges fade over one unit of distance.
        /// </summary>
        [BurstCompile]
        private struct InitialiseDynamicStatesJob : IJobParallelFor
        {
            [ReadOnly]
            public float initialFill;

            [ReadOnly]
            public float initialFrozenAmount;

            [ReadOnly]
            public NativeArray<SculptorInfo> snapshotSculptors;

            [ReadOnly]
            public NativeArray<NodeStaticState> nodeStaticStates;

            [WriteOnly]
            public NativeArray<NodeDynamicState> nodeDynamicStatesA;

            [WriteOnly]
            public NativeArray<NodeDynamicState> nodeDynamicStatesB;

            /// <summary>
            /// Standard box and sphere signed distances in sculptor space. For a box with extents
            /// (1,1,1), the point (2,0,0) gives 1 and the centre gives -1. Other shapes return the
            /// running distance unchanged.
            /// </summary>
            static float ApplySculptorSdf(float inputDistance, SculptorInfo sculptor, float3 nodePosition)
            {
                float3 sculptorSpacePosition = math.mul(sculptor.puddleToSculptorSpaceTransform, new float4(nodePosition, 1f)).xyz;

                switch (sculptor.shape)
                {
                    case SedimentPuddleSculptor.Shape.Box:
                        float3 q = math.abs(sculptorSpacePosition) - sculptor.extents;
                        return math.length(math.max(q, new float3(0f, 0f, 0f))) + math.cmax(math.min(q, new float3(0f, 0f, 0f)));
                    case SedimentPuddleSculptor.Shape.Sphere:
                        return math.length(sculptorSpacePosition) - sculptor.radius;
                    default:
                        return inputDistance;
                }
            }

            /// <summary>
            /// Called with the running distance first and the sculptor's distance second. Subtract
            /// carves the sculptor out (max with its negation), Add unions it (min), and any other
            /// operation intersects (max).
            /// </summary>
            static float CombineFillValue(float sculptedFill, float previousFill, SedimentPuddleSculptor.Operation operation)
            {
                switch (operation)
                {
                    case SedimentPuddleSculptor.Operation.Subtract:
                        return math.max(sculptedFill, -previousFill);
                    case SedimentPuddleSculptor.Operation.Add:
                        return math.min(sculptedFill, previousFill);
                    default:
                        return math.max(sculptedFill, previousFill);
                }
            }

            public void Execute(int index)
            {
                // Starts far inside (-1000) for puddles that start filled and far outside (1000)
                // otherwise, before any sculptor is applied.
                float distance = initialFill > 0.001f ? -1000f : 1000f;
                var staticState = nodeStaticStates[index];

                for (int i = 0; i < snapshotSculptors.Length; i += 1)
                {
                    var sculptor = snapshotSculptors[i];
                    float sculptorDistance = ApplySculptorSdf(distance, sculptor, (float3)staticState.localPosition);
                    distance = CombineFillValue(distance, sculptorDistance, sculptor.operation);
                }

                // Negated so that inside becomes positive. fill = saturate(d + 0.5): 0.3 inside a
                // sphere gives 0.8, the surface gives 0.5, and 0.5 outside gives 0.
                distance = -distance;

                var dynamicState = new NodeDynamicState
                {
                    fill = (half)math.saturate(distance + 0.5f),
                    frozenAmount = (half)initialFrozenAmount,
                    freezeMeltAnimation = (half)(SedimentPuddle.IsNodeFrozen(initialFrozenAmount) ? 1f : 0f)
                };

                nodeDynamicStatesA[index] = dynamicState;
                nodeDynamicStatesB[index] = dynamicState;
            }
        }

        [BurstCompile]
        private struct InitialiseWorldSpacePositionsJob : IJobParallelFor
        {
            [ReadOnly]
            public float4x4 puddleLocalToWorldMat;

            [ReadOnly]
            public NativeArray<NodeStaticState> nodeStaticStates;

            [WriteOnly]
            public NativeArray<float3> worldSpacePositions;

            public void Execute(int index)
            {
                var staticState = nodeStaticStates[index];
                worldSpacePositions[index] = math.transform(puddleLocalToWorldMat, (float3)staticState.localPosition);
            }
        }

        [BurstCompile]
        private struct CopyStateIntoAccumulatorsJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<float> nodeFillRequests;

            [ReadOnly]
            public NativeAccumulatorFloatArray nodeFillRequestAccumulators;

            [ReadOnly]
            public NativeArray<NodeDynamicState> nodeDynamicStates;

            [WriteOnly]
            public NativeAccumulatorFloatArray nodeFillAccumulators;

            public void Execute(int index)
            {
                // The combined fill can exceed 1; only negative totals are clamped, e.g. fill 0.2
                // with a request of -0.5 becomes 0.
                float fill = nodeDynamicStates[index].fill + nodeFillRequests[index] + nodeFillRequestAccumulators[index];
                nodeFillAccumulators[index] = math.max(fill, 0f);
            }
        }

        [BurstCompile]
        private struct SpreadOverfilledNodesJob : IJobParallelFor
        {
            [ReadOnly]
            public float fillThreshold;

            [ReadOnly]
            public NativeArray<NodeDynamicState> nodeDynamicStates;

            [ReadOnly]
            public NativeParallelMultiHashMap<int, HalfEdgeStaticState> edgeMap;

            [WriteOnly]
            public NativeAccumulatorFloatArray nodeFillAccumulators;

            /// <summary>
            /// Decides from the pre-request state in the active buffer but adds to accumulators
            /// that already include requests. Frozen nodes neither give nor receive.
            /// </summary>
            public void Execute(int index)
            {
                var dynamicState = nodeDynamicStates[index];
                if (dynamicState.fill > fillThreshold && !dynamicState.isFrozen)
                {
                    int neighbourCount = edgeMap.CountValuesForKey(index);
                    if (neighbourCount > 0)
                    {
                        float fillPerNeighbour = (dynamicState.fill - fillThreshold) / neighbourCount;
                        float totalSpread = 0f;

                        foreach (var halfEdgeStaticState in edgeMap.GetValuesForKey(index))
                        {
                            int neighbourIndex = halfEdgeStaticState.nodeIndexB;
                            if (neighbourIndex >= 0 && neighbourIndex < nodeFillAccumulators.Length)
                            {
                                var neighbourState = nodeDynamicStates[neighbourIndex];
                                if (neighbourState.fill < dynamicState.fill && !neighbourState.isFrozen)
                                {
                                    totalSpread += fillPerNeighbour;
                                    nodeFillAccumulators.Add(neighbourIndex, fillPerNeighbour);
                                }
                            }
                        }

                        // Subtracts only what was actually given, so shares meant for ineligible
                        // neighbours stay on the node and total fill is preserved.
                        nodeFillAccumulators.Subtract(index, totalSpread);
                    }
                }
            }
        }

        [BurstCompile]
        private struct UpdateFillInDynamicStateJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeAccumulatorFloatArray nodeFillAccumulators;

            [ReadOnly]
            public NativeArray<NodeDynamicState> activeDynamicStates;

            [ReadOnly]
            public float amountToDrainFromAllNodes;

            [WriteOnly]
            public NativeArray<NodeDynamicState> nextDynamicStates;

            [WriteOnly]
            public NativeAccumulatorInt nodesWithFillChangeAccumulator;

            /// <summary>
            /// Frozen nodes skip draining. Any difference from the previous fill counts as a change
            /// for the renderer, and values at or below 0.0001 are snapped to exactly 0.
            /// </summary>
            public void Execute(int index)
            {
                var dynamicState = activeDynamicStates[index];
                float fill = nodeFillAccumulators[index];

                if (!dynamicState.isFrozen)
                {
                    fill = math.max(0f, fill - amountToDrainFromAllNodes);
                }

                if (fill != dynamicState.fill)
                {
                    nodesWithFillChangeAccumulator.Add(1);
                }

                if (fill <= 0.0001f)
                {
                    fill = 0f;
                }

                dynamicState.fill = (half)fill;
                nextDynamicStates[index] = dynamicState;
            }
        }

        [BurstCompile]
        private struct CalculateTotalFillInPuddleJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<NodeDynamicState> nodeDynamicStates;

            [WriteOnly]
            public NativeAccumulatorFloat result;

            public void Execute(int index)
            {
                // Sums raw fill values, without weighting by node area.
                result.Add(nodeDynamicStates[index].fill);
            }
        }

        [BurstCompile]
        private struct ResetFillRequestBufferJob : IJobParallelFor
        {
            [WriteOnly]
            public NativeArray<float> fillRequests;

            public void Execute(int index)
            {
                fillRequests[index] = 0f;
            }
        }

        /// <summary>
        /// Half-edge arithmetic on raw indices: slots 3t, 3t+1 and 3t+2 form triangle t, so next
        /// wraps 3t+2 to 3t and prev wraps 3t to 3t+2. For example, NextHalfEdge(5) = 3,
        /// PrevHalfEdge(3) = 5 and TriangleOfEdge(5) = 1.
        /// </summary>
        [BurstCompile]
        private static class TopologyJobUtils
        {
            [BurstCompile]
            public static int NextHalfEdge(int halfEdge)
            {
                if (halfEdge % 3 == 2)
                {
                    return halfEdge - 2;
                }
                return halfEdge + 1;
            }

            [BurstCompile]
            public static int PrevHalfEdge(int halfEdge)
            {
                if (halfEdge % 3 == 0)
                {
                    return halfEdge + 2;
                }
                return halfEdge - 1;
            }

            [BurstCompile]
            public static int TriangleOfEdge(int halfEdge)
            {
                return halfEdge / 3;
            }

            /// <summary>
            /// The same fan walk as FilteredEdgesAroundPoint over raw pointers. It sums the areas
            /// of triangles whose three slots are valid and keeps a third as the node's share, so a
            /// node surrounded by six triangles of area 0.3 gets 0.6. Nodes with no start half-edge
            /// get 0.
            /// </summary>
            [BurstCompile]
            unsafe public static float CalculateAreaForNode(int pointIdx, int* pointIdToHalfEdgeIdNativeArray, float3* vertices, int* halfEdges, int* adjacentHalfEdges)
            {
                float area = 0;

                // iterate around triangles connected to pointIdx point
                {
                    int edgeIteratorStart = pointIdToHalfEdgeIdNativeArray[pointIdx];
                    int edgeIterator = edgeIteratorStart;
                    if (edgeIterator != -1)
                    {
                        do
                        {
                            var point1 = new int3(halfEdges[edgeIterator],
                                halfEdges[NextHalfEdge(edgeIterator)],
                                halfEdges[NextHalfEdge(NextHalfEdge(edgeIterator))]);

                            if (math.all(point1 > -1))
                            {
                                var p1 = vertices[point1.x];
                                var p2 = vertices[point1.y];
                                var p3 = vertices[point1.z];
                                area += GeometryUtil.TriangleArea(p1, p2, p3);
                            }

                            int incomingHalfEdgeIndex = NextHalfEdge(edgeIterator);
                            edgeIterator = adjacentHalfEdges[incomingHalfEdgeIndex];
                        } while (edgeIterator != -1 && edgeIterator != edgeIteratorStart);
                    }
                }

                // divide by three because it could be summed up to 3x per vertex
                area /= 3;
                return area;
            }
        }
        /// <summary>
        /// Per-system spawn timing: rate, the wait between batches and the batch size for this
        /// frame.
        /// </summary>
        struct ParticleSpawnTimerInfo
        {
            public float particlesPerSecond;
            public float secondsPerParticle;
            public int particlesToSpawn;
        }

        /// <summary>
        /// Emit lists are sized for two frames' worth at 30 Hz.
        /// </summary>
        const float kThirtyHertzDeltaTime = 1f / 30;

        private JobHandle visualEffectsJobHandle;

        [Header("Visual Effects")]
        public ParticleSystem overrideLiquidAmbientParticles;
        public ParticleSystem overrideFrozenAmbientParticles;
        public ParticleSystem overrideMeltingParticles;
        public ParticleSystem overrideFreezeParticles;
        ParticleSystem instantiatedLiquidAmbientParticles;
        ParticleSystem instantiatedFrozenAmbientParticles;
        ParticleSystem instantiatedMeltingParticles;
        ParticleSystem instantiatedFreezeParticles;
        /// <summary>
        /// CPU copy of the data texture's top mip, filled by async readback and sampled by the emit
        /// jobs.
        /// </summary>
        NativeArray<Color32> particleSpawnDataArray;
        AsyncGPUReadbackRequest dataTextureReadbackRequest;
        float liquidParticleSpawnTimer, frozenParticleSpawnTimer, meltingParticleSpawnTimer;
        NativeList<ParticleSystem.EmitParams> liquidParticleEmitParamsList;
        NativeList<ParticleSystem.EmitParams> frozenParticleEmitParamsList;
        NativeList<ParticleSystem.EmitParams> meltingParticleEmitParamsList;
        NativeList<ParticleSystem.EmitParams> freezeParticleEmitParamsList;
        public bool areAnyParticlesInstantiated => instantiatedLiquidAmbientParticles || instantiatedFrozenAmbientParticles || instantiatedMeltingParticles || instantiatedFreezeParticles;

        /// <summary>
        /// Reads the emission module's rate-over-distance constant as a rate per unit area, e.g. 2
        /// over an area of 10 gives 20 per second.
        /// </summary>
        float CalculateParticlesPerSecond(ParticleSystem particleSystem)
        {
            return particleSystem.emission.rateOverDistance.constant * surfaceArea;
        }

        /// <summary>
        /// particlesToSpawn is rate times deltaTime, truncated and clamped between 1 and the list
        /// capacity; 20 per second at 60 fps gives 0, so 1 is spawned and the timer waits 0.05 s. A
        /// zero rate gives an infinite wait, so that system stops after its first batch.
        /// </summary>
        ParticleSpawnTimerInfo CalculateParticleSpawnTimerInfo(ParticleSystem particleSystem, NativeList<ParticleSystem.EmitParams> emitParamsList)
        {
            float particlesPerSecond = CalculateParticlesPerSecond(particleSystem);
            float secondsPerParticle = 1 / particlesPerSecond;

            int particlesToSpawn = math.clamp((int) (particlesPerSecond * Time.deltaTime), 1, emitParamsList.Capacity);

            return new ParticleSpawnTimerInfo
            {
                particlesPerSecond = particlesPerSecond,
                secondsPerParticle = secondsPerParticle,
                particlesToSpawn = particlesToSpawn
            };
        }
        
        /// <summary>
        /// Called when the readback finishes; copies the pixels as RGBA32 into the array that the
        /// emit jobs sample.
        /// </summary>
        private void OnDataTextureAsyncReadbackRequestCompleted(AsyncGPUReadbackRequest readbackRequest)
        {
            if (!readbackRequest.hasError)
            {
                // ensure the job has been completed before we use the array - buffer overrun issues if we don't!
                visualEffectsJobHandle.Complete();
                var data = readbackRequest.GetData<Color32>();
                particleSpawnDataArray.CopyFrom(data);
            }
        }

        /// <summary>
        /// Parents the copy to the puddle at zero offset. The list capacity is two 30 Hz frames of
        /// particles, at least 2; 20 per second gives 2.
        /// </summary>
        void InstantiateParticleSystem(ParticleSystem prefabParticleSystem, ref ParticleSystem instantiatedParticles, ref NativeList<ParticleSystem.EmitParams> emitParamsList)
        {
            if (prefabParticleSystem)
            {
                instantiatedParticles = GameObject.Instantiate(prefabParticleSystem, transform);
                instantiatedParticles.transform.localPosition = Vector3.zero;
                instantiatedParticles.transform.localRotation = Quaternion.identity;

                var neededCapacity = math.max((int) (CalculateParticlesPerSecond(instantiatedParticles) * kThirtyHertzDeltaTime), 1) * 2;

                if (emitParamsList.IsCreated) emitParamsList.Dispose();
                emitParamsList = new NativeList<ParticleSystem.EmitParams>(neededCapacity, Allocator.Persistent);
            }
        }

        /// <summary>
        /// Ambient and melting systems share one readback of the data texture, requested only if at
        /// least one of them exists. Freeze particles come from state changes instead, so their
        /// list is sized to the node count.
        /// </summary>
        void SetupVisualEffects()
        {
            var instantiatedLiquidAmbientParticlesPrefab = overrideLiquidAmbientParticles ? overrideLiquidAmbientParticles : SedimentSettings.instance.sedimentPuddleLiquidAmbientParticles;
            InstantiateParticleSystem(instantiatedLiquidAmbientParticlesPrefab, ref instantiatedLiquidAmbientParticles, ref liquidParticleEmitParamsList);
            
            var instantiatedFrozenAmbientParticlesPrefab = overrideFrozenAmbientParticles ? overrideFrozenAmbientParticles : SedimentSettings.instance.sedimentPuddleFrozenAmbientParticles;
            InstantiateParticleSystem(instantiatedFrozenAmbientParticlesPrefab, ref instantiatedFrozenAmbientParticles, ref frozenParticleEmitParamsList);

            var instantiatedMeltingParticlesPrefab = overrideMeltingParticles ? overrideMeltingParticles : SedimentSettings.instance.sedimentPuddleMeltingParticles;
            InstantiateParticleSystem(instantiatedMeltingParticlesPrefab, ref instantiatedMeltingParticles, ref meltingParticleEmitParamsList);

            if (instantiatedLiquidAmbientParticles || instantiatedFrozenAmbientParticles || instantiatedMeltingParticles)
            {
                particleSpawnDataArray =
                    new NativeArray<Color32>(textureSize * textureSize, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                for (int i = 0; i < particleSpawnDataArray.Length; i += 1)
                {
                    particleSpawnDataArray[i] = new Color32(0, 0, 0, 0);
                }

                dataTextureReadbackRequest = AsyncGPUReadback.Request(
                    dataTexture, 0, TextureFormat.RGBA32, OnDataTextureAsyncReadbackRequestCompleted);
            }

            var instantiatedFreezeParticlesPrefab = overrideFreezeParticles ? overrideFreezeParticles : SedimentSettings.instance.sedimentPuddleFreezeParticles;
            if (instantiatedFreezeParticlesPrefab)
            {
                instantiatedFreezeParticles = GameObject.Instantiate(instantiatedFreezeParticlesPrefab, transform);
                instantiatedFreezeParticles.transform.localPosition = Vector3.zero;
                instantiatedFreezeParticles.transform.localRotation = Quaternion.identity;

                if (freezeParticleEmitParamsList.IsCreated) freezeParticleEmitParamsList.Dispose();
                freezeParticleEmitParamsList = new NativeList<ParticleSystem.EmitParams>(simulationNodeCount, Allocator.Persistent);
            }
        }

        /// <summary>
        /// Waits for any pending readback before the array is disposed, because its callback copies
        /// into that array.
        /// </summary>
        void TearDownVisualEffects()
        {
            if (freezeParticleEmitParamsList.IsCreated) freezeParticleEmitParamsList.Dispose();
            if (meltingParticleEmitParamsList.IsCreated) meltingParticleEmitParamsList.Dispose();
            if (frozenParticleEmitParamsList.IsCreated) frozenParticleEmitParamsList.Dispose();
            if (liquidParticleEmitParamsList.IsCreated) liquidParticleEmitParamsList.Dispose();
            dataTextureReadbackRequest.WaitForCompletion();
            if (particleSpawnDataArray.IsCreated) particleSpawnDataArray.Dispose();
            if (instantiatedLiquidAmbientParticles) { Destroy(instantiatedLiquidAmbientParticles.gameObject); instantiatedLiquidAmbientParticles = null; }
            if (instantiatedFrozenAmbientParticles) { Destroy(instantiatedFrozenAmbientParticles.gameObject); instantiatedFrozenAmbientParticles = null; }
            if (instantiatedMeltingParticles) { Destroy(instantiatedMeltingParticles.gameObject); instantiatedMeltingParticles = null; }
            if (instantiatedFreezeParticles) { Destroy(instantiatedFreezeParticles.gameObject); instantiatedFreezeParticles = null; }
        }

        public enum ParticleEmitMode
        {
            LiquidAmbient,
            FrozenAmbient,
            Melting
        }
        
        /// <summary>
        /// Each index picks a pseudo-random kept triangle and a point inside it, samples the data
        /// texture there, and queues a world-space emit position if the sample suits the mode. The
        /// seed mixes index, frame count and batch size, so the picks change from frame to frame.
        /// </summary>
        [BurstCompile]
        struct GenerateParticleEmitInstructionsJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<NodeStaticState> nodeStaticStates;

            [ReadOnly]
            public NativeArray<int> triangulationHalfEdges;

            [ReadOnly]
            public float4x4 localToNdcMatrix;

            [ReadOnly]
            public NativeArray<Color32> puddleStateColor32Data;

            [ReadOnly]
            public ParticleEmitMode emitMode;

            [ReadOnly]
            public byte nodeFrozenThreshold;

            [ReadOnly]
            public int dataTextureWidth;

            [ReadOnly]
            public int frameCount;

            [ReadOnly]
            public int particlesToSpawn;
            
            [ReadOnly]
            public float4x4 localToWorldMatrix;

            [WriteOnly]
            public NativeList<ParticleSystem.EmitParams>.ParallelWriter emitParamsWriter;

            /// <summary>
            /// Folds the unit square into the triangle: when x + y is at least 1 both are
            /// reflected, e.g. (0.7, 0.6) becomes (0.3, 0.4).
            /// </summary>
            static float2 NextBarycentricCoordinate(Unity.Mathematics.Random random)
            {
                float x = random.NextFloat();
                float y = random.NextFloat();
                if (x + y >= 1)
                {
                    x = 1 - x;
                    y = 1 - y;
                }
                return new float2(x, y);
            }

            public void Execute(int index)
            {
                // Generate a random triangle.
                var random = Unity.Mathematics.Random.CreateFromIndex((uint) ((index + 1) + frameCount * particlesToSpawn));
                int triangleIndex = random.NextInt(0, triangulationHalfEdges.Length / 3 - 1);

                var vertexIndices = new int3(
                    triangulationHalfEdges[triangleIndex * 3],
                    triangulationHalfEdges[triangleIndex * 3 + 1],
                    triangulationHalfEdges[triangleIndex * 3 + 2]);

                if (!math.all(vertexIndices >= int3.zero)) return; // exit early if the routed half-edges are -1 (e.g. from invalid frozen triangle setup)

                // Generate a random point in the triangle from three of the puddle's nodes.
                var samplesA = nodeStaticStates[vertexIndices.x];
                var samplesB = nodeStaticStates[vertexIndices.y];
                var samplesC = nodeStaticStates[vertexIndices.z];
                var edge1 = (float3)samplesB.localPosition - (float3)samplesA.localPosition;
                var edge2 = (float3)samplesC.localPosition - (float3)samplesA.localPosition;
                var bc = NextBarycentricCoordinate(random);
                float3 localPosition = (float3)samplesA.localPosition + bc.x * edge1 + bc.y * edge2;

                // Project the local position into NDC to find it on the state
                // textures.
                var sampleUv = math.transform(localToNdcMatrix, localPosition).xy * new float2(0.5f, -0.5f) + 0.5f;
                var coord = new int2(sampleUv * dataTextureWidth);
                var state = puddleStateColor32Data[coord.y * dataTextureWidth + coord.x];
                // Alpha above 0 means a sample exists, green above the frozen threshold means
                // frozen, and red above 0 means melting.
                var hasSample = state.a > 0;
                var isSampleFrozen = state.g > nodeFrozenThreshold;
                var isSampleMelting = state.r > 0;
                if (!hasSample) return;
                switch (emitMode)
                {
                    case ParticleEmitMode.LiquidAmbient:
                        if (isSampleFrozen || isSampleMelting) return;
                        break;
                    case ParticleEmitMode.FrozenAmbient:
                        if (!isSampleFrozen) return;
                        break;
                    case ParticleEmitMode.Melting:
                        if (state.r <= kMeltParticleEmitThreshold) return;
                        // Only emit occasionally inversely proportional to
                        // the meltState, so that newly-melting parts
                        // produce many more particles than ones that the
                        // player created a while ago, because those would
                        // eventually cover the whole surface in a very
                        // soon-to-freeze puddle.
                        float frequencyCurve
                            = (state.r - kMeltParticleEmitThreshold) / (255f - kMeltParticleEmitThreshold);
                        if (frequencyCurve < random.NextFloat()) return;
                        break;
                    default:
                        return;
                }

                var emitParams = new ParticleSystem.EmitParams
                {
                    position = math.transform(localToWorldMatrix, localPosition),
                    applyShapeToPosition = true
                };
                emitParamsWriter.AddNoResize(emitParams);
            }
        }


        /// <summary>
        /// IJobParallelForDefer reads the list length when the job runs, after freeze/melt has
        /// filled the list. Only entries that are now frozen emit.
        /// </summary>
        [BurstCompile]
        struct GenerateStateChangeParticleEmitInstructionsJob : IJobParallelForDefer
        {
            [ReadOnly]
            public NativeArray<NodeStateChangeInfo> stateChanges;

            [ReadOnly]
            public NativeArray<NodeStaticState> staticStates;

            [ReadOnly]
            public float4x4 localToWorldMatrix;

            [WriteOnly]
            public NativeList<ParticleSystem.EmitParams>.ParallelWriter emitParamsWriter;

            public void Execute(int index)
            {
                var stateChange = stateChanges[index];
                var staticState = staticStates[stateChange.nodeIndex];

                if (stateChange.isFrozen)
                {
                    var emitParams = new ParticleSystem.EmitParams
                    {
                        position = math.transform(localToWorldMatrix, (float3)staticState.localPosition),
                        applyShapeToPosition = true
                    };
                    emitParamsWriter.AddNoResize(emitParams);
                }
            }
        }

        /// <summary>
        /// Each ambient system has its own timer and runs only when the timer expires. All jobs
        /// depend only on the incoming handle and write separate lists, so they run side by side.
        /// </summary>
        private JobHandle ScheduleVisualEffectsJobs(JobHandle dependency)
        {
            var handle = dependency;
            if (instantiatedLiquidAmbientParticles)
            {
                // Timers tick once per schedule call, so spawning follows the frame rate.
                liquidParticleSpawnTimer -= Time.deltaTime;

                if (liquidParticleSpawnTimer <= 0)
                {
                    ParticleSpawnTimerInfo timings =
                        CalculateParticleSpawnTimerInfo(instantiatedLiquidAmbientParticles, liquidParticleEmitParamsList);
                    liquidParticleSpawnTimer = timings.secondsPerParticle;

                    handle = CreateParticleEmitJob(
                            ParticleEmitMode.LiquidAmbient, liquidParticleEmitParamsList, timings)
                        .Schedule(timings.particlesToSpawn, 8, dependency);
                }
            }

            var frozenParticlesEmitJobHandle = dependency;
            if (instantiatedFrozenAmbientParticles)
            {
                frozenParticleSpawnTimer -= Time.deltaTime;

                if (frozenParticleSpawnTimer <= 0)
                {
                    ParticleSpawnTimerInfo timings =
                        CalculateParticleSpawnTimerInfo(instantiatedFrozenAmbientParticles, frozenParticleEmitParamsList);
                    frozenParticleSpawnTimer = timings.secondsPerParticle;

                    {
                        var job = CreateParticleEmitJob(
                                ParticleEmitMode.FrozenAmbient, frozenParticleEmitParamsList, timings);
                        frozenParticlesEmitJobHandle =
                            job.Schedule(timings.particlesToSpawn, 8, dependency);
                    }
                }
            }

            var meltingParticlesEmitJobHandle = dependency;
            if (instantiatedMeltingParticles)
            {
                meltingParticleSpawnTimer -= Time.deltaTime;

                if (meltingParticleSpawnTimer <= 0)
                {
                    ParticleSpawnTimerInfo timings =
                        CalculateParticleSpawnTimerInfo(instantiatedMeltingParticles, meltingParticleEmitParamsList);
                    meltingParticleSpawnTimer = timings.secondsPerParticle;

                    {
                        var job = CreateParticleEmitJob(
                                ParticleEmitMode.Melting, meltingParticleEmitParamsList, timings);
                        meltingParticlesEmitJobHandle =
                            job.Schedule(timings.particlesToSpawn, 8, dependency);
                    }
                }
            }

            var freezeParticlesEmitJobHandle = dependency;
            if (instantiatedFreezeParticles)
            {
                // Freeze particles have no timer and follow this frame's state changes every
                // frame.
                freezeParticlesEmitJobHandle = new GenerateStateChangeParticleEmitInstructionsJob
                {
                    stateChanges = stateChangesList.AsDeferredJobArray(),
                    staticStates = nodeStaticStates,
                    localToWorldMatrix = transform.localToWorldMatrix,
                    emitParamsWriter = freezeParticleEmitParamsList.AsParallelWriter()
                }.Schedule(stateChangesList, 8, dependency);
            }


            var combinedHandle = JobHandle.CombineDependencies(handle, frozenParticlesEmitJobHandle, meltingParticlesEmitJobHandle);
            combinedHandle = JobHandle.CombineDependencies(combinedHandle, freezeParticlesEmitJobHandle);
            visualEffectsJobHandle = combinedHandle;
            return combinedHandle;

            // Shared setup for the three ambient modes; only the mode, list and batch size differ.
            GenerateParticleEmitInstructionsJob CreateParticleEmitJob(ParticleEmitMode particleEmitMode, NativeList<ParticleSystem.EmitParams> emitParamsList, ParticleSpawnTimerInfo spawnTimerInfo)
            {
                return new GenerateParticleEmitInstructionsJob
                {
                    nodeStaticStates = nodeStaticStates,
                    triangulationHalfEdges = triangulationHalfEdges,
                    puddleStateColor32Data = particleSpawnDataArray,
                    emitParamsWriter = emitParamsList.AsParallelWriter(),
                    emitMode = particleEmitMode,
                    nodeFrozenThreshold = (byte)kNodeFrozenThreshold,
                    localToNdcMatrix = puddleToNDCMatrix,
                    dataTextureWidth = textureSize,
                    frameCount = Time.frameCount,
                    particlesToSpawn = spawnTimerInfo.particlesToSpawn,
                    localToWorldMatrix = transform.localToWorldMatrix
                };
            }
        }

        /// <summary>
        /// Emits one particle per queued parameter set, then clears the list so next frame's
        /// AddNoResize calls have room.
        /// </summary>
        private static void EmitParticlesFromList(NativeList<ParticleSystem.EmitParams> emitParamsList, ParticleSystem particleSystem)
        {
            if (particleSystem && emitParamsList.IsCreated && emitParamsList.Length > 0)
            {
                for (int i = 0; i < emitParamsList.Length; i += 1)
                {
                    particleSystem.Emit(emitParamsList[i], 1);
                }

                emitParamsList.Clear();
            }
        }

        /// <summary>
        /// A new readback is requested only when the previous one is done, so at most one is in
        /// flight. Particles are emitted here on the main thread after the jobs finish.
        /// </summary>
        void CompleteVisualEffectsJobs()
        {
            if (areAnyParticlesInstantiated)
            {
                if (particleSpawnDataArray.IsCreated && dataTextureReadbackRequest.done && dataTexture && dataTexture.IsCreated())
                {
                    dataTextureReadbackRequest = AsyncGPUReadback.Request(
                        dataTexture, 0, TextureFormat.RGBA32, OnDataTextureAsyncReadbackRequestCompleted);
                }

                EmitParticlesFromList(liquidParticleEmitParamsList, instantiatedLiquidAmbientParticles);
                EmitParticlesFromList(frozenParticleEmitParamsList, instantiatedFrozenAmbientParticles);
                EmitParticlesFromList(meltingParticleEmitParamsList, instantiatedMeltingParticles);
                EmitParticlesFromList(freezeParticleEmitParamsList, instantiatedFreezeParticles);
            }
        }

        #endregion
        #region Puddle

        /// <summary>
        /// OnValidate clears startFrozen unless startFilled is also set.
        /// </summary>
        [Header("Initial State")]
        public bool startFilled;
        public bool startFrozen;

        [Header("Surface")]
        [Tooltip("Is the surface of this puddle slippery when melted? Queries return this information")]
        public bool isSlippery = true;
        public bool inhibitsMovementWhenFrozen = true;
        public bool isClimbable = true;

        [Tooltip("Should we allow filling sediment drips? (not the same as from chunks, which use Sediment Melt Connectors)")]
        public bool allowFillingFromDrips = true;

        /// <summary>
        /// Mesh bounds raised by the instance height; used for camera culling and the draw bounds.
        /// </summary>
        public Bounds localBounds;
        /// <summary>
        /// Bounding box of the polygon in local XZ, recomputed by RefreshGridProperties.
        /// </summary>
        private float2 minExtent;
        private float2 maxExtent;

        public static readonly Color debugColor = new Color(0f, 0.85f, 0.75f, 0.5f);
        public static readonly Color debugColorLight = new Color(0f, 0.85f, 0.75f, 0.05f);

        /// <summary>
        /// Grid figures derived from spacing and polygon extents in RefreshGridProperties.
        /// </summary>
        public float gridCellSize { get; private set; }
        public int2 gridCellCount { get; private set; }
        public float2 gridCentre { get; private set; }
        public float3 gridCentreWorld => transform.TransformPoint(new float3(gridCentre.x, 0f, gridCentre.y));
        public Bounds worldBounds { get; private set; }

        public event Action transformChanged;

        /// <summary>
        /// Regular pentagon of radius 2; vertex 0 is at (0, 2) because sin 0 = 0 and cos 0 = 1.
        /// </summary>
        private static float2[] CreateDefaultPolygonVertices()
        {
            const int count = 5;
            var vertices = new float2[count];
            for (int i = 0; i < count; i += 1)
            {
                float angle = (float)i / count * math.PI * 2f;
                vertices[i] = new float2(math.sin(angle), math.cos(angle)) * 2f;
            }
            return vertices;
        }

        /// <summary>
        /// Cell size is spacing / sqrt(2), so a cell's diagonal equals the spacing. With spacing 1
        /// the cell is 0.707, and a 4x4 extent gives 6 cells per axis; at least one cell per axis
        /// is kept.
        /// </summary>
        private void RefreshGridProperties()
        {
            gridCellSize = minDistanceBetweenPoints / math.SQRT2;
            gridCellSize = math.max(gridCellSize, 0.001f);

            minExtent = new float2(float.MaxValue);
            maxExtent = new float2(float.MinValue);
            for (int i = 0; i < polygonVertices.Length; i += 1)
            {
                minExtent = math.min(polygonVertices[i], minExtent);
                maxExtent = math.max(polygonVertices[i], maxExtent);
            }

            gridCentre = math.lerp(minExtent, maxExtent, 0.5f);
            var gridExtent = maxExtent - minExtent;
            gridCellCount = math.max((int2)math.ceil(gridExtent / gridCellSize), new int2(1));
        }

        /// <summary>
        /// Topology is built first; if no triangle results, every later system is skipped. In edit
        /// mode one synchronous simulation and renderer pass makes the initial fill visible before
        /// the camera callback starts drawing.
        /// </summary>
        private void OnEnable()
        {
            SetUpTopology();
            RefreshGridProperties();
            RegenerateTopology();
            if (!isTriangulationAvailable) return;
            OnEnableSnapshot();
            OnEnableSimulation();
            OnEnableFreezeMelt();
            OnEnableCollision();
            SetupRenderer();

            if (Application.isPlaying)
            {
                OnEnableQuery();
                OnEnableIslands();
                SetupVisualEffects();
                EnvironmentalSedimentSystem.AddPuddle(this);
            }
            else
            {
                JobHandle handle = default;
                handle = ScheduleRendererUpdateJobs(ScheduleSimulationUpdateJobs(handle));
                handle.Complete();
                CompleteSimulationUpdateJobs();
                CompleteRendererUpdateJobs();
                StartRendering();
            }
        }

        /// <summary>
        /// Tears down in roughly reverse order, play-only systems first, then the shared ones, then
        /// topology last.
        /// </summary>
        private void OnDisable()
        {
            TearDownRenderer();

            if (Application.isPlaying)
            {
                EnvironmentalSedimentSystem.RemovePuddle(this);
                TearDownVisualEffects();
                OnDisableIslands();
                OnDisableQuery();
            }
            else
            {
                StopRendering();
            }

            OnDisableCollision();
            OnDisableFreezeMelt();
            OnDisableSimulation();
            OnDisableSnapshot();
            TearDownTopology();
        }

        /// <summary>
        /// Restores the default pentagon and empties the existing mesh until the next rebuild.
        /// </summary>
        private void Reset()
        {
            polygonVertices = CreateDefaultPolygonVertices();
            surfaceMesh?.Clear();
        }

        internal void DoValidate()
        {
            OnValidate();
        }

        /// <summary>
        /// Clamps inputs, waits for in-flight jobs, and rebuilds topology. If a triangulation
        /// exists it also recreates snapshot and simulation state, refreshes rendering, and runs
        /// one synchronous simulation pass so edits show at once. Current fill and frozen state are
        /// replaced by the initial state.
        /// </summary>
        private void OnValidate()
        {
            minDistanceBetweenPoints = math.max(minDistanceBetweenPoints, 0.001f);
            startFrozen = startFrozen && startFilled;

            // The rebuild below disposes containers that running jobs may still be using.
            if (!jobResultHandle.IsCompleted) jobResultHandle.Complete();

            RefreshGridProperties();
            RegenerateTopology();

            if (isTriangulationAvailable)
            {
                OnDisableSnapshot();
                OnEnableSnapshot();
                TearDownSimulation();
                SetUpSimulation();

                // Renderer resources exist only while the component is enabled.
                if (isActiveAndEnabled)
                {
                    OnRefreshRenderer();
                }

                JobHandle handle = default;
                handle = ScheduleRendererUpdateJobs(ScheduleSimulationUpdateJobs(handle));
                handle.Complete();
                CompleteSimulationUpdateJobs();
                CompleteRendererUpdateJobs();
            }

            ValidateCollision();
            WarnIfProjectedAndUnbaked();
        }

        private void Update()
        {
            OnUpdateRenderer();
        }

        private void WarnIfProjectedAndUnbaked()
        {
        }

        private void OnDrawGizmos()
        {
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = debugColorLight;
            for (int i = 0; i < polygonVertices.Length; i += 1)
            {
                float2 a = polygonVertices[i];
                float2 b = polygonVertices[(i + 1) % polygonVertices.Length];
                Gizmos.DrawLine(new Vector3(a.x, 0f, a.y), new Vector3(b.x, 0f, b.y));
            }

            if (surfaceMesh)
            {
                Gizmos.color = new Color(0f, 0f, 0f, 0f);
                Gizmos.DrawMesh(surfaceMesh);
                Gizmos.color = new Color(0.1f, 0.1f, 0.1f, 0.7f);
                Gizmos.DrawWireMesh(surfaceMesh);
            }
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = debugColor;
            for (int i = 0; i < polygonVertices.Length; i += 1)
            {
                float2 a = polygonVertices[i];
                float2 b = polygonVertices[(i + 1) % polygonVertices.Length];
                Gizmos.DrawLine(new Vector3(a.x, 0f, a.y), new Vector3(b.x, 0f, b.y));
            }

            Gizmos.matrix = Matrix4x4.identity;
            Gizmos.color = new Color(1f, 0.5f, 0.5f, debugColorLight.a);
            Gizmos.DrawWireCube(worldBounds.center, worldBounds.size);
        }

        /// <summary>
        /// In play mode, node state is kept in local space, so only bounds and world positions are
        /// refreshed. In edit mode a full revalidation runs, which re-projects onto whatever
        /// surface now lies underneath.
        /// </summary>
        public void TransformChanged()
        {
            if (Application.IsPlaying(gameObject))
            {
                UpdateWorldBounds();
                RefreshWorldSpacePositions();
            }
            else
            {
                DoValidate();
            }

            transformChanged?.Invoke();
        }

        #endregion
        #region Components
        /// <summary>
        /// Four half-precision values, 8 bytes per node, matching the four UV components written
        /// for rendering.
        /// </summary>
        public struct NodeDynamicState
        {
            public half fill;
            public half frozenAmount;
            public half freezeMeltAnimation;
            public half meltGlow;
            public bool isFrozen => SedimentPuddle.IsNodeFrozen(frozenAmount);
        }

        /// <summary>
        /// Per-sculptor data copied into a native list so the initialisation job can read it.
        /// </summary>
        struct SculptorInfo
        {
            public SedimentPuddleSculptor.Operation operation;
            public SedimentPuddleSculptor.Shape shape;
            public float4x4 puddleToSculptorSpaceTransform;
            public float3 extents;
            public float radius;
        }

        /// <summary>
        /// nodeIndexA is the node the record is stored under and nodeIndexB its neighbour; both are
        /// short.
        /// </summary>
        public struct HalfEdgeStaticState
        {
            public short nodeIndexA;
            public short nodeIndexB;
        }

        /// <summary>
        /// triangulationIndex equals the node's own index, and surfaceArea is its third of the
        /// surrounding kept triangles.
        /// </summary>
        public struct NodeStaticState
        {
            public half3 localPosition;
            public short triangulationIndex;
            public half surfaceArea;
        }

        public struct IslandDetail
        {
            public float3 localCentroid;
            public float surfaceArea;
            public bool isFrozen;
        }

        [BurstCompile]
        public static bool IsNodeFrozen(float frozenAmount)
        {
            return (frozenAmount > kNodeFrozenThreshold);
        }

        [BurstCompile]
        public static bool IsNodeFrozen(NodeDynamicState nodeDynamicState)
        {
            return IsNodeFrozen(nodeDynamicState.frozenAmount);
        }

        /// <summary>
        /// Component-wise form of IsNodeFrozen for three nodes at once, used for triangle checks.
        /// </summary>
        [BurstCompile]
        public static bool3 AreNodesFrozen(float3 frozenAmounts)
        {
            return (frozenAmounts > kNodeFrozenThreshold);
        }
        
        /// <summary>
        /// One entry per node that froze, melted or was hit by a freeze spotlight this frame; read
        /// by the freeze particle job.
        /// </summary>
        public struct NodeStateChangeInfo
        {
            public int  nodeIndex;
            public bool isFrozen;
            public bool justFrozen;
            public bool justMelted;
        }
        #endregion
    }
}

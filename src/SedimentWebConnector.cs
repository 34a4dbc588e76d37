/*
 * Stitches two sediment webs together with a strip of quads and keeps both sides in step. In the
 * editor, OnValidate builds the strip mesh from the rest positions of paired nodes. At runtime,
 * Awake copies the pairs and the mesh vertices into persistent native arrays and registers with
 * SedimentWebSystem. Two jobs are then scheduled from outside: one copies each paired node's fill
 * amount into the other node's connectedNodeAmount, and the other moves every strip vertex to its
 * node's current position. CompleteUpdateVerticesJob must follow ScheduleUpdateVerticesJob so that
 * the results reach the mesh.
 */
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace Brivatia
{
    public class SedimentWebConnector : MonoBehaviour
    {
        /// <summary>
        /// The two joined webs; isValid, GenerateMesh, OnDrawGizmos and both schedule methods all
        /// read both of them.
        /// </summary>
        public SedimentWeb sedimentWebA;
        public SedimentWeb sedimentWebB;
        /// <summary>
        /// Ordered node pairs, where each neighbouring pair of entries becomes one quad, so n
        /// entries give at most n - 1 quads. Awake copies this array once, so later edits do not
        /// reach the jobs.
        /// </summary>
        public WebNodeConnection[] webNodeConnections;

        /// <summary>
        /// Reverses triangle order in GenerateMesh, and UpdateVerticesJob reads it so that it
        /// follows the same vertex layout.
        /// </summary>
        public bool flipMeshWinding;

        // Runtime
        Mesh connectorWebMesh;
        /// <summary>
        /// Persistent copy of the mesh vertices: UpdateVerticesJob writes it,
        /// CompleteUpdateVerticesJob copies it back into the mesh, and OnDestroy frees it.
        /// </summary>
        NativeArray<Vector3> connectorWebMeshVerticesNativeArray;
        NativeArray<WebNodeConnection> webNodeConnectionsNativeArray;

        /// <summary>
        /// Unity's object-to-bool conversion is false for unassigned or destroyed components, so
        /// this checks that both webs are live.
        /// </summary>
        public bool isValid => sedimentWebA && sedimentWebB;

        [Serializable]
        public struct WebNodeConnection
        {
            public Vector2Int nodeGridPositionOnWebA;
            public Vector2Int nodeGridPositionOnWebB;
        }

        UpdateConnectedWebsJob updateConnectedWebsJob;
        UpdateVerticesJob updateVerticesJob;
        /// <summary>
        /// Kept so that CompleteUpdateVerticesJob can wait on the last scheduled vertex job.
        /// </summary>
        JobHandle updateVerticesJobHandle;

        /// <summary>
        /// Runs in the editor on load and on each inspector change. It reuses the filter's shared
        /// mesh or creates one, then rebuilds the mesh from the current settings.
        /// </summary>
        void OnValidate()
        {
            var meshFilter = GetComponent<MeshFilter>();
            if (meshFilter)
            {
                connectorWebMesh = meshFilter.sharedMesh;
                if (connectorWebMesh == null)
                {
                    connectorWebMesh = new Mesh();
                    connectorWebMesh.name = "Sediment web connector mesh";
                    meshFilter.sharedMesh = connectorWebMesh;
                }

                GenerateMesh();
            }
        }

        /// <summary>
        /// Builds the strip from static node positions. For each neighbouring pair of connections
        /// it looks up four nodes, maps them into this object's local space and adds two triangles
        /// made of six unshared vertices. A pair where any lookup fails adds nothing. With three
        /// connections there are two pairs, so up to 12 vertices and 12 indices.
        /// </summary>
        void GenerateMesh()
        {
            if (connectorWebMesh != null && isValid)
            {
                List<Vector3> vertices = new List<Vector3>();
                List<int> triangles = new List<int>();
                List<Vector2> uvs = new List<Vector2>();

                // Stops one short of the end because each step also reads entry i + 1. With zero
                // or one connection the loop does not run and the mesh is only cleared.
                for (int i = 0; i < webNodeConnections.Length - 1; i++)
                {
                    WebNodeConnection nodeConnectionA = webNodeConnections[i];
                    // The four lookups below are joined with & rather than &&, so all of them run
                    // and set their out values even when an earlier one fails. Each found point
                    // then goes from its web's local space to world space and on into this
                    // connector's local space, which is the space the mesh vertices live in.
                    WebNodeConnection nodeConnectionB = webNodeConnections[i + 1];

                    //Set corresponding node A and B for the connector nodes we want to link to

                    //Get node connector A and B, each beloing to web A and B respectively

                    if(sedimentWebA.GetWebNodeFromGridPosition(nodeConnectionB.nodeGridPositionOnWebA, out var nodeBConnectionAStatic, out var _) &
                        sedimentWebB.GetWebNodeFromGridPosition(nodeConnectionB.nodeGridPositionOnWebB, out var nodeBConnectionBStatic, out var _) &
                        sedimentWebA.GetWebNodeFromGridPosition(nodeConnectionA.nodeGridPositionOnWebA, out var nodeAConnectionAStatic, out var _) &
                        sedimentWebB.GetWebNodeFromGridPosition(nodeConnectionA.nodeGridPositionOnWebB, out var nodeAConnectionBStatic, out var _))
                    {
                        //Convert them to the connector's local space

                        Vector3 nodeBCorrespondingAAxis = transform.InverseTransformPoint(sedimentWebA.transform.TransformPoint(nodeBConnectionAStatic.localPosition));
                        Vector3 nodeBCorrespondingBAxis = transform.InverseTransformPoint(sedimentWebB.transform.TransformPoint(nodeBConnectionBStatic.localPosition));
                        Vector3 nodeACorrespondingAAxis = transform.InverseTransformPoint(sedimentWebA.transform.TransformPoint(nodeAConnectionAStatic.localPosition));
                        Vector3 nodeACorrespondingBAxis = transform.InverseTransformPoint(sedimentWebB.transform.TransformPoint(nodeAConnectionBStatic.localPosition));

                        //Build Triangle list

                        int vertexIndex = vertices.Count;

                        // Non-flipped, the triangles are (A on web A, B on web B, A on web B) and
                        // (B on web A, B on web B, A on web A); flipped, each triangle is listed
                        // in the opposite order. UpdateVerticesJob hard-codes these slots, so any
                        // change here means changing its flip and isWebA tests too.
                        if (flipMeshWinding)
                        {
                            vertices.Add(nodeACorrespondingAAxis);
                            vertices.Add(nodeACorrespondingBAxis);
                            vertices.Add(nodeBCorrespondingBAxis);

                            vertices.Add(nodeBCorrespondingAAxis);
                            vertices.Add(nodeACorrespondingAAxis);
                            vertices.Add(nodeBCorrespondingBAxis);
                        }
                        else
                        {
                            vertices.Add(nodeACorrespondingAAxis);
                            vertices.Add(nodeBCorrespondingBAxis);
                            vertices.Add(nodeACorrespondingBAxis);

                            vertices.Add(nodeBCorrespondingAAxis);
                            vertices.Add(nodeBCorrespondingBAxis);
                            vertices.Add(nodeACorrespondingAAxis);
                        }

                        // Indices count up from the first new vertex and no vertex is shared,
                        // which keeps the six-per-quad layout the vertex job relies on.
                        for (int j = 0; j < 6; ++j)
                        {
                            triangles.Add(vertexIndex + j);
                        }
                    }

                }

                // Cleared even when no quad was built, so a setup with no valid pairs leaves an
                // empty mesh rather than stale triangles.
                connectorWebMesh.Clear();
                if (vertices.Count > 0)
                {
                    connectorWebMesh.vertices = vertices.ToArray();
                    connectorWebMesh.triangles = triangles.ToArray();
                    connectorWebMesh.uv = uvs.ToArray();
                    connectorWebMesh.RecalculateNormals();
                    connectorWebMesh.RecalculateTangents();
                    connectorWebMesh.RecalculateBounds();
                    // Marks the mesh for frequent updates, because CompleteUpdateVerticesJob
                    // rewrites its vertices.
                    connectorWebMesh.MarkDynamic();
                }
            }
        }

        /// <summary>
        /// Runtime setup. It takes the mesh, copies the connections and the current vertices into
        /// persistent arrays, then registers the connector. The vertex array's length fixes how
        /// many vertices the vertex job writes.
        /// </summary>
        void Awake()
        {
            //Parent mesh

            if (connectorWebMesh == null)
            {
                // Runs only when OnValidate has not already set the mesh. MeshFilter.mesh gives
                // this object its own mesh instance, so vertex writes do not alter the shared
                // asset.
                connectorWebMesh = GetComponent<MeshFilter>().mesh;
            }

            //Node lists

            webNodeConnectionsNativeArray = new NativeArray<WebNodeConnection>(webNodeConnections, Allocator.Persistent);

            //Meshes

            connectorWebMeshVerticesNativeArray = new NativeArray<Vector3>(connectorWebMesh.vertices, Allocator.Persistent);

            // Registration comes last, after both arrays exist, because the schedule methods read
            // them.
            SedimentWebSystem.AddSedimentWebConnector(this);
        }

        /// <summary>
        /// Every Awake allocation has to be freed here, or the Persistent memory leaks.
        /// </summary>
        void OnDestroy()
        {
            SedimentWebSystem.RemoveSedimentWebConnector(this);

            connectorWebMeshVerticesNativeArray.Dispose();
            webNodeConnectionsNativeArray.Dispose();
        }

        /// <summary>
        /// Single-threaded job that exchanges fill amounts across each connection. Node A's
        /// connectedNodeAmount becomes node B's fillAmount, and the reverse. Running the
        /// connections in sequence means two connections that touch the same node never write at
        /// once.
        /// </summary>
        [BurstCompile]
        struct UpdateConnectedWebsJob : IJob
        {
            [ReadOnly] public NativeArray<WebNodeConnection> sedimentWebConnectors;

            [ReadOnly] public Vector2Int webAGridExtents;
            [ReadOnly] public Vector2Int webBGridExtents;

            //Both these arrays are written
            public NativeArray<SedimentWeb.WebNode> sedimentWebA;
            public NativeArray<SedimentWeb.WebNode> sedimentWebB;

            public void Execute()
            {
                for (int i = 0; i < sedimentWebConnectors.Length; i++)
                {
                    var swc = sedimentWebConnectors[i];

                    // Grid positions become flat indices using each web's own extents, since the
                    // two webs can differ in size.
                    int indexA = SedimentWeb.GridPositionToIndex(swc.nodeGridPositionOnWebA, webAGridExtents);
                    int indexB = SedimentWeb.GridPositionToIndex(swc.nodeGridPositionOnWebB, webBGridExtents);

                    SedimentWeb.WebNode webNodeA = sedimentWebA[indexA];
                    SedimentWeb.WebNode webNodeB = sedimentWebB[indexB];

                    // Both fill amounts are read into copies before either node is written back,
                    // so the exchange is symmetric. For example, fills of 0.2 and 0.7 give A a
                    // connected amount of 0.7 and B a connected amount of 0.2.
                    webNodeA.connectedNodeAmount = webNodeB.fillAmount;
                    webNodeB.connectedNodeAmount = webNodeA.fillAmount;

                    // NativeArray indexing returns copies, so the changed nodes must be stored
                    // back.
                    sedimentWebA[indexA] = webNodeA;
                    sedimentWebB[indexB] = webNodeB;
                }
            }
        }

        /// <summary>
        /// Points the job at each web's activeNodeNativeArray and at this connector's pair list,
        /// then schedules it after the given handle. The caller owns the returned handle and must
        /// chain any later reader of those arrays to it.
        /// </summary>
        internal JobHandle ScheduleUpdateConnectionJob(JobHandle dependsOnJobHandle = default)
        {
            updateConnectedWebsJob.sedimentWebA = sedimentWebA.activeNodeNativeArray;
            updateConnectedWebsJob.sedimentWebB = sedimentWebB.activeNodeNativeArray;
            updateConnectedWebsJob.sedimentWebConnectors = webNodeConnectionsNativeArray;
            updateConnectedWebsJob.webAGridExtents = sedimentWebA.gridExtents;
            updateConnectedWebsJob.webBGridExtents = sedimentWebB.gridExtents;

            JobHandle scheduledJobHandle = updateConnectedWebsJob.Schedule(dependsOnJobHandle);

            return scheduledJobHandle;
        }

        /// <summary>
        /// Parallel job with one index per mesh vertex. index / 6 picks the quad and index % 6
        /// picks the slot inside it. The slot decides which connection (this one or the next) and
        /// which web the vertex follows, mirroring GenerateMesh's layout.
        /// </summary>
        [BurstCompile]
        struct UpdateVerticesJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<SedimentWeb.WebNode> sedimentWebA, sedimentWebB;

            [ReadOnly] public Vector2Int webAGridExtents;
            [ReadOnly] public Vector2Int webBGridExtents;

            [ReadOnly] public NativeArray<WebNodeConnection> sedimentWebConnectors;

            /// <summary>
            /// The matrices are sampled on the main thread at schedule time, because jobs cannot
            /// read Transform components.
            /// </summary>
            [ReadOnly] public Matrix4x4 connectorInvTransform;

            [ReadOnly] public Matrix4x4 sedimentWebATransform;
            [ReadOnly] public Matrix4x4 sedimentWebBTransform;

            [ReadOnly] public bool flipMeshWinding;

            [WriteOnly] public NativeArray<Vector3> vertices;

            /// <summary>
            /// Example, index 13 without flipMeshWinding: this is quad 2, slot 1. Slot 1 is not 0,
            /// 2 or 5, so flip is false and connection 3 is used. Slot 1 is not 0, 3 or 5 either,
            /// so web B is sampled. That matches the B-on-web-B vertex that GenerateMesh placed in
            /// slot 1.
            /// </summary>
            public void Execute(int index)
            {
                int connectorIndex = index / 6;
                int nextConnectorIndex = connectorIndex + 1;

                //Get vertex index for this connector quad
                int vertexIndex = index % 6;

                //Flip, used to pick between two nodes
                bool flip;
                // flip true selects the quad's first connection; the listed slots are those where
                // GenerateMesh put a node from the first connection.
                if (flipMeshWinding)
                    flip = vertexIndex == 0 || vertexIndex == 1 || vertexIndex == 4;
                else
                    flip = vertexIndex == 0 || vertexIndex == 2 || vertexIndex == 5;

                var connector = sedimentWebConnectors[(flip ? connectorIndex : nextConnectorIndex)];

                //which web to sample vertices from
                bool isWebA;
                // The listed slots are those where GenerateMesh put a node taken from web A.
                if (flipMeshWinding)
                    isWebA = vertexIndex == 0 || vertexIndex == 3 || vertexIndex == 4;
                else
                    isWebA = vertexIndex == 0 || vertexIndex == 3 || vertexIndex == 5;

                NativeArray<SedimentWeb.WebNode> webNodes = isWebA ? sedimentWebA : sedimentWebB;
                Vector2Int gridExtents = isWebA ? webAGridExtents : webBGridExtents;

                Vector2Int gridPosition = isWebA ? connector.nodeGridPositionOnWebA : connector.nodeGridPositionOnWebB;
                Matrix4x4 sedimentWebTransform = isWebA ? sedimentWebATransform : sedimentWebBTransform;

                int sedimentWebNodeIndex = SedimentWeb.GridPositionToIndex(gridPosition, gridExtents);

                // Uses localCurrentPosition, the live node position, where GenerateMesh used the
                // rest localPosition.
                SedimentWeb.WebNode webNode = webNodes[sedimentWebNodeIndex];

                //Move vertex in world and connector mesh space

                vertices[index] = connectorInvTransform.MultiplyPoint(sedimentWebTransform.MultiplyPoint(webNode.localCurrentPosition));
            }
        }

        /// <summary>
        /// Fills the job with the current arrays, extents, matrices and winding flag. It then
        /// schedules one work item per vertex in batches of 8 and keeps the handle for
        /// CompleteUpdateVerticesJob.
        /// </summary>
        internal JobHandle ScheduleUpdateVerticesJob(JobHandle dependsOnJobHandle = default)
        {
            updateVerticesJob.vertices = this.connectorWebMeshVerticesNativeArray;
            updateVerticesJob.sedimentWebA = sedimentWebA.activeNodeNativeArray;
            updateVerticesJob.sedimentWebB = sedimentWebB.activeNodeNativeArray;
            updateVerticesJob.webAGridExtents = sedimentWebA.gridExtents;
            updateVerticesJob.webBGridExtents = sedimentWebB.gridExtents;
            updateVerticesJob.sedimentWebConnectors = webNodeConnectionsNativeArray;
            // Inverse of this object's local-to-world matrix, which takes world points into mesh
            // space.
            updateVerticesJob.connectorInvTransform = transform.localToWorldMatrix.inverse;
            updateVerticesJob.sedimentWebATransform = sedimentWebA.transform.localToWorldMatrix;
            updateVerticesJob.sedimentWebBTransform = sedimentWebB.transform.localToWorldMatrix;
            updateVerticesJob.flipMeshWinding = flipMeshWinding;

            //write only
            updateVerticesJobHandle = updateVerticesJob.Schedule(connectorWebMeshVerticesNativeArray.Length, 8, dependsOnJobHandle);

            return updateVerticesJobHandle;
        }

        /// <summary>
        /// Blocks until the vertex job finishes, then copies the vertices into the mesh; it has to
        /// run on the main thread after ScheduleUpdateVerticesJob. Normals and tangents are
        /// recomputed because the quads move.
        /// </summary>
        internal void CompleteUpdateVerticesJob()
        {
            updateVerticesJobHandle.Complete();

            connectorWebMesh.SetVertices(connectorWebMeshVerticesNativeArray);

            //update normals
            connectorWebMesh.RecalculateNormals();
            connectorWebMesh.RecalculateTangents();
        }

        /// <summary>
        /// Editor aid that draws a half-strength red line for each connection whose two nodes both
        /// resolve, running between their current world positions.
        /// </summary>
        void OnDrawGizmos()
        {
            if (!isValid)
                return;

            Gizmos.color = Color.red * 0.5f;

            foreach (var connection in webNodeConnections)
            {
                // & makes both lookups run. The second out value is the node that carries
                // localCurrentPosition.
                if (sedimentWebA.GetWebNodeFromGridPosition(connection.nodeGridPositionOnWebA, out var _, out var nodeA)
                    & sedimentWebB.GetWebNodeFromGridPosition(connection.nodeGridPositionOnWebB, out var _, out var nodeB))
                {
                    Gizmos.DrawLine(
                        sedimentWebA.transform.TransformPoint(nodeA.localCurrentPosition),
                        sedimentWebB.transform.TransformPoint(nodeB.localCurrentPosition));
                }
            }
        }
    }
}

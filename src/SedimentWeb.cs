/*
 * Simulates a grid of sediment nodes that recede when a spotlight hits them, freeze when told to,
 * and regrow from filled neighbours. Each frame the node state is packed into a texture.
 * OnValidate lays out the static node positions, lets every SedimentWebSculptor in the scene
 * reshape them, and seeds the texture. OnEnable copies that state into persistent native arrays,
 * including two node buffers used in turn. A caller may store a spotlight with CastSpotlightOnWeb,
 * then ScheduleJobs chains optional raycast preparation, batched physics raycasts, a per-node
 * update that reads one buffer and writes the other, and a texture packing job. CompleteJobs must
 * follow before buffers are read again: it waits, uploads the texture, swaps the buffers and
 * clears the action, so the light acts only on frames where it is cast again.
 */
using System;
using System.Collections.Generic;
using Brivatia.SedimentSculptors;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using float2 = Unity.Mathematics.float2;
using float3 = Unity.Mathematics.float3;
using float4 = Unity.Mathematics.float4;
using float4x4 = Unity.Mathematics.float4x4;
using quaternion = Unity.Mathematics.quaternion;
using Unity.Profiling;
using UnityEngine.Rendering;
using static Unity.Mathematics.math;
using Debug = UnityEngine.Debug;

namespace Brivatia {
    /// <summary>
    /// The grid lives in this object's local space: x and z follow grid columns and rows, and y is
    /// height. Node positions and the stored spotlight use this space, and queries are converted
    /// into it.
    /// </summary>
    public class SedimentWeb : MonoBehaviour {
        /// <summary>
        /// What a cast spotlight does to lit nodes on the frame it is cast; None skips all light
        /// handling and the raycasts.
        /// </summary>
        public enum Action {
            None,
            Recede,
            Freeze,
        }

        #region Inspector Parameters
        /// <summary>
        /// Node count per axis: x columns, and y rows laid along local z. OnValidate clamps each
        /// axis to 2..128, which keeps the UV divisors and the neighbour counts above zero.
        /// </summary>
        [Header("Grid Setup")]
        public     Vector2Int                 gridExtents        = new Vector2Int(4,             4);
        /// <summary>
        /// Spacing between adjacent nodes in local units; cell (i, j) sits at (i * edgeLength, j *
        /// edgeLength) on x and z.
        /// </summary>
        public     float                      edgeLength         = 1f;
        /// <summary>
        /// Local y of a node at full fill. A node's height is this times its fill, and
        /// QueryFillAmount returns 0 for points above it or below 0.
        /// </summary>
        public     float                      maxHeight          = 1f;
        /// <summary>
        /// Regrowth pulls the offset back to zero, and the texture alpha channel stores the offset
        /// length divided by this value.
        /// </summary>
        [Tooltip("When nodes recede, they try to move away from the light - this is the max distance they can do so")]
        public     float                      maxNodePositionDisturbance = 0.2f;

        [Header("Timings")]
        public     float                      timeToFullyRegrow       = 3f;
        /// <summary>
        /// Seconds a node must go unlit before it regrows, because each receding frame resets its
        /// regrow prevention timer to this.
        /// </summary>
        public     float                      timeBeforeRegrowthStarts = 2f;
        /// <summary>
        /// Seconds for a node to drop from fill 1 to 0 when lit at zero distance; farther nodes
        /// recede more slowly.
        /// </summary>
        public     float                      timeToFullyRecede       = .3f;
        /// <summary>
        /// Seconds a Freeze keeps a node frozen. It is also the divisor that turns freeze timers
        /// into 0..1, both for the texture and for weighting neighbour regrowth.
        /// </summary>
        public     float                      timeToStayFrozen        = 10f;
        [Tooltip("A multiplier applied to the rate of unfreezing a node when it is frozen but receiving light that should make it recede.")]
        [Min(1f)]
        public     float                      unfreezeTimeMultiplier  = 10;
        
        /// <summary>
        /// How far past a raycast hit a node may lie and still be lit; nodes farther behind scenery
        /// than this are shadowed.
        /// </summary>
        [Header("Scene Testing")]
        public     float                      recedeBehindCollisionDistance = 1f;
        /// <summary>
        /// When set, a mesh of the node surface is built and drawn as a gizmo.
        /// </summary>
        [Header("Debug Surface Mesh")]
        public bool enableDebugSurfaceMesh;
        /// <summary>
        /// Edit mode builds it in OnValidate; play mode rebuilds it on each gizmo draw.
        /// </summary>
        Mesh debugMesh;
        /// <summary>
        /// Layer mask for the light-to-node raycasts.
        /// </summary>
        public     LayerMask             layersToCheck;
        #endregion Inspector Parameters

        /// <summary>
        /// Grid steps toward each neighbour in SkirtDirection order: South is -y, East +x, North
        /// +y, West -x.
        /// </summary>
        private static readonly Vector2Int[] skirtDirectionOffsets = {
            Vector2Int.down,
            Vector2Int.right,
            Vector2Int.up,
            Vector2Int.left,
        };

        /// <summary>
        /// Rotations about local up, paired by index with skirtDirectionOffsets in SkirtDirection
        /// order.
        /// </summary>
        private static readonly Quaternion[] skirtDirectionRotations = {
            Quaternion.AngleAxis(0f, Vector3.up),
            Quaternion.AngleAxis(-90f, Vector3.up),
            Quaternion.AngleAxis(180f, Vector3.up),
            Quaternion.AngleAxis(-270, Vector3.up),
        };

        /// <summary>
        /// Corner offsets of the two triangles that cover one grid cell, three per triangle;
        /// GenerateDebugMesh emits vertices in this same order. OnEnable copies the table to a
        /// persistent native array.
        /// </summary>
        private static readonly Vector2Int[] triangleGridOffsetLookupTable = {
            new (0, 0),
            new (0, 1),
            
            new (1, 0),
            new (0, 1),
            new (1, 1),
            new (1, 0),
        };

        /// <summary>
        /// Order matches the indices of the two skirt tables.
        /// </summary>
        private enum SkirtDirection {
            South,
            East,
            North,
            West,
        }
        
        /// <summary>
        /// Per-node data fixed once OnValidate and the sculptors have run; serialized so it
        /// persists with the component.
        /// </summary>
        [Serializable]
        public struct WebNodeStaticState {
            /// <summary>
            /// Node position at full fill, in the web's local space.
            /// </summary>
            public     Vector3               localPosition;
            /// <summary>
            /// Column and row; GridPositionToIndex of this equals the node's array index as built
            /// by OnValidate.
            /// </summary>
            public     Vector2Int    gridPosition;
            /// <summary>
            /// Upper bound for fillAmount. It is 1 before sculptors run and is written to the
            /// texture's blue channel.
            /// </summary>
            public     float         maxFill;
        }

        /// <summary>
        /// Per-node state that UpdateWebNodesJob changes each frame; two native copies take turns
        /// as input and output.
        /// </summary>
        public struct WebNode {
            /// <summary>
            /// Current fill in 0..maxFill; scales the node's height.
            /// </summary>
            public     float         fillAmount;
            /// <summary>
            /// Seconds left before regrowth may resume; receding sets it and every frame counts it
            /// down.
            /// </summary>
            public     float         regrowPreventionTimer;
            /// <summary>
            /// Seconds left frozen. A frozen node neither regrows nor recedes, and it counts less
            /// toward its neighbours' regrowth.
            /// </summary>
            public     float         freezeTimer;
            /// <summary>
            /// Horizontal displacement: receding moves it along the light's flat direction, up to
            /// maxNodePositionDisturbance, and regrowth moves it back to zero.
            /// </summary>
            public     Vector3       positionOffset;
            /// <summary>
            /// Final local position used by the raycasts and the debug mesh: static position with y
            /// scaled by fill, plus positionOffset.
            /// </summary>
            public     Vector3       localCurrentPosition;
            /// <summary>
            /// Added to the neighbourhood regrowth sum after dividing by the neighbour count.
            /// </summary>
            public float connectedNodeAmount;
        }

        /// <summary>
        /// Managed node array rebuilt by OnValidate. It seeds both native buffers and is read
        /// instead of them before they exist.
        /// </summary>
        [SerializeField] private WebNode[] nodes;
        [SerializeField, HideInInspector] private WebNodeStaticState[] nodeStaticStates;
        /// <summary>
        /// Persistent native copy of nodeStaticStates made in OnEnable and read by the jobs.
        /// </summary>
        private Unity.Collections.NativeArray<WebNodeStaticState> nodeStaticStatesNativeArray;
        /// <summary>
        /// Double buffer: the jobs read one array and write the other, and CompleteJobs swaps them.
        /// </summary>
        private readonly NativeArray<WebNode>[] nodesNativeArrays = new NativeArray<WebNode>[2];

        /// <summary>
        /// Index of the buffer holding the latest node state; CompleteJobs keeps it at 0 or 1.
        /// </summary>
        private int activeNodeArrayIndex;
        public NativeArray<WebNode> activeNodeNativeArray => nodesNativeArrays[activeNodeArrayIndex % nodesNativeArrays.Length];
        /// <summary>
        /// RGBA32 linear texture with one pixel per node, no mipmaps and clamp wrapping.
        /// </summary>
        public Texture2D webNodeDataTexture { get; private set; }

        /// <summary>
        /// View onto the texture's raw pixel data, so UpdateTextureDataJob writes straight into the
        /// texture's CPU copy before Apply uploads it.
        /// </summary>
        private       NativeArray<Color32>            webNodeDataTextureNativeArray;
        /// <summary>
        /// One command and one hit per node, indexed like the node arrays.
        /// </summary>
        private       NativeArray<RaycastCommand>     lightToNodeRaycastCommands;
        private       NativeArray<RaycastHit>         lightToNodeRaycastHits;
        private NativeArray<Vector2Int> triangleGridOffsetLookupTableNative;

        #region Grid Helpers

        /// <summary>
        /// Row-major index y * extents.x + x, or -1 when off grid. With extents (4, 4), (1, 2)
        /// gives 9 and (4, 0) gives -1.
        /// </summary>
        public static int GridPositionToIndex(Vector2Int gridPosition, Vector2Int extents) {
            return (gridPosition.x < 0 || gridPosition.x >= extents.x || gridPosition.y < 0 ||
                    gridPosition.y >= extents.y)
              ? -1
              : gridPosition.y * extents.x + gridPosition.x;
        }

        /// <summary>
        /// Inverse of GridPositionToIndex for indices in range: 9 with extents (4, 4) gives (1, 2).
        /// No bounds check is made.
        /// </summary>
        public static Vector2Int IndexToGridPosition(int index, Vector2Int extents) {
            return new Vector2Int {
                y = index / extents.x,
                x = index % extents.x,
            };
        }

        #endregion Grid Helpers

        /// <summary>
        /// Derived from gridExtents, so it changes as soon as the extents do, even before the
        /// arrays are rebuilt.
        /// </summary>
        public int nodeCount => gridExtents.x * gridExtents.y;

        #region UV Helpers
        /// <summary>
        /// UV whose range from first to last column is 0 to gridExtents.x * edgeLength, and
        /// likewise for rows. With 4 columns and edgeLength 1, column 3 maps to 3 / 3 * 4 = 4.
        /// </summary>
        internal Vector2 CalcRepeatingUVCoordinateForNode(WebNodeStaticState node) {
            return new Vector2(
                (float) node.gridPosition.x / (gridExtents.x - 1) * (gridExtents.x * edgeLength),
                (float) node.gridPosition.y / (gridExtents.y - 1) * (gridExtents.y * edgeLength)
            );
        }

        /// <summary>
        /// Maps the first column or row to 0 and the last to 1; extents of at least 2 keep the
        /// divisor non-zero.
        /// </summary>
        internal Vector2 CalcNormalisedUVCoordinateForNode(WebNodeStaticState node) {
            return new Vector2(
                (float) node.gridPosition.x / (gridExtents.x - 1),
                (float) node.gridPosition.y / (gridExtents.y - 1)
            );
        }
        #endregion UV Helpers

        /// <summary>
        /// Rebuilds all node data from the inspector values and discards any runtime fill state;
        /// OnEnable also calls it before copying to native arrays.
        /// </summary>
        internal void OnValidate() {
            // The lower bound of 2 keeps the (extents - 1) divisors and the update job's neighbour
            // counts above zero.
            gridExtents  = Vector2Int.Max(Vector2Int.one * 2, Vector2Int.Min(gridExtents, Vector2Int.one * 128));
            nodes                   = new WebNode          [nodeCount];
            nodeStaticStates        = new WebNodeStaticState[nodeCount];

            // Created on the first call; later calls resize the existing texture instead.
            if (webNodeDataTexture == null) {
                webNodeDataTexture = new Texture2D(gridExtents.x, gridExtents.y,
                    TextureFormat.RGBA32, false, true);
                webNodeDataTexture.wrapMode = TextureWrapMode.Clamp;
            }
            else {
                // A successful resize changes the pixel storage, so an existing raw-data view is
                // fetched again afterwards.
                if (webNodeDataTexture.Resize(gridExtents.x, gridExtents.y)) {
                    if (webNodeDataTextureNativeArray.IsCreated) {
                        webNodeDataTextureNativeArray = webNodeDataTexture.GetRawTextureData<Color32>();
                    }
                }
            }

            // First pass: every node starts flat at maxHeight with full fill and no offset.
            for (int rowIndex = 0; rowIndex < gridExtents.y; rowIndex++) {
                int baseIndex = rowIndex * gridExtents.x;
                for (int i = 0; i < gridExtents.x; i++) {
                    var nodeState = new WebNodeStaticState {
                        gridPosition    = new Vector2Int(i, rowIndex),
                        localPosition   = new Vector3(i * edgeLength, maxHeight, rowIndex * edgeLength),
                        maxFill         = 1f,
                    };
                    nodeStaticStates[baseIndex + i] = nodeState;

                    // fillAmount takes the pre-sculptor maxFill of 1; the sculptors below only
                    // change the static states.
                    var node = new WebNode {
                        fillAmount           = nodeState.maxFill,
                        localCurrentPosition = new Vector3(i * edgeLength, maxHeight, rowIndex * edgeLength),
                    };

                    nodes[baseIndex + i] = node;
                }
            }
            
            // Must run after the static states exist and before the texture pass, which reads the
            // sculpted maxFill.
            ApplySculptors();
            
            // Seeds the texture: red 1 (full), green 0 (not frozen), blue the sculpted maxFill,
            // and alpha 1 from the three-argument Color.
            for (int rowIndex = 0; rowIndex < gridExtents.y; rowIndex++) {
                int baseIndex = rowIndex * gridExtents.x;
                for (int i = 0; i < gridExtents.x; i++) {
                    var nodeState = nodeStaticStates[baseIndex + i];
                    webNodeDataTexture.SetPixel(
                        i,
                        rowIndex,
                        new Color(1f, 0f, nodeState.maxFill)
                    );
                }
            }
                    
            // Uploads the SetPixel changes to the GPU.
            webNodeDataTexture.Apply();
            
            DebugMeshOnValidate();
        }

        /// <summary>
        /// Builds the mesh only when the gizmo is enabled; play mode replaces it on every draw.
        /// </summary>
        private void DebugMeshOnValidate() {
            if (!enableDebugSurfaceMesh) return;
            debugMesh = GenerateDebugMesh();
        }

        public WebNodeStaticState GetNodeStaticState(int index) => nodeStaticStates[index];

        /// <summary>
        /// Returns false with default outputs for off-grid positions. Once the native buffers exist
        /// the dynamic node comes from the active buffer, otherwise from the managed array.
        /// </summary>
        public bool GetWebNodeFromGridPosition(Vector2Int gridPosition, out WebNodeStaticState webNodeStaticState, out WebNode webNode) {
            webNodeStaticState = default;
            webNode            = default;

            int index = GridPositionToIndex(gridPosition, gridExtents);
            if (index >= 0) {
                webNode            = activeNodeNativeArray.IsCreated ? activeNodeNativeArray[index] : nodes[index];
                webNodeStaticState = nodeStaticStates[index];
                
                return true;
            }
            else {
                return false;
            }
        }
        
        /// <summary>
        /// Spotlight in the web's local space. The squared range and the cosine of the half angle
        /// are precomputed so jobs can test nodes without a sqrt or an acos.
        /// </summary>
        struct SpotlightInfo {
            public Vector3 lightOrigin;
            public Vector3 lightDirection;
            public float maxDistance;
            public float maxDistanceSq;
            public float spotAngle;
            public float spotHalfAngleCosineSpace;
        }
        private SpotlightInfo currentSpotlight;
        private Action currentAction;
        /// <summary>
        /// Records a spotlight for the next ScheduleJobs. CompleteJobs clears the action, so this
        /// must be called every frame the light should act. Origin and direction are converted to
        /// local space, while maxDistance is kept as given.
        /// </summary>
        public void CastSpotlightOnWeb(Vector3 lightOrigin, Vector3 lightDirection, float maxDistance, float spotAngle, Action action) {
            // For spotAngle 60 the half angle is 30°, so spotHalfAngleCosineSpace is cos 30° ≈
            // 0.866; directions from the light with a larger dot against the axis lie inside the
            // cone.
            currentSpotlight = new SpotlightInfo {
                lightOrigin = transform.InverseTransformPoint(lightOrigin),
                lightDirection = transform.InverseTransformDirection(lightDirection),
                maxDistance = maxDistance,
                maxDistanceSq = maxDistance * maxDistance,
                spotAngle = spotAngle,
                spotHalfAngleCosineSpace = Mathf.Cos(spotAngle * Mathf.Deg2Rad * 0.5f),
            };
            currentAction = action;
        }

        /// <summary>
        /// Blends fill bilinearly from the four nodes around the point's cell in the xz plane.
        /// Returns 0 above maxHeight, below 0, or when the cell's corner is off grid. Reads the
        /// active native buffer, so it expects OnEnable to have run.
        /// </summary>
        public float QueryFillAmount(Vector3 queryPosition) {
            var localQueryPosition = transform.InverseTransformPoint(queryPosition);

            if (localQueryPosition.y > maxHeight || localQueryPosition.y < 0f) {
                return 0f;
            }
            
            // Example with edgeLength 1: local (1.25, 0.5, 2.5) floors to cell (1, 2) with an x
            // fraction of 0.25 and a z fraction of 0.5; the y fraction is not used.
            var scaledPosition = localQueryPosition / edgeLength;
            var gridPosition = Vector3Int.FloorToInt(scaledPosition);
            var gridXYPosition = new Vector2Int(gridPosition.x, gridPosition.z);
            var localFractionalPosition = new Vector3(
                Mathf.Repeat(scaledPosition.x, 1f),
                Mathf.Repeat(scaledPosition.y, 1f),
                Mathf.Repeat(scaledPosition.z, 1f)
            );

            int AIndex = GridPositionToIndex(gridXYPosition, gridExtents);
            if (AIndex >= 0) {
                // B is +z, C is +x and D is the diagonal. On the last row or column the missing
                // ones take A's fill, which holds the edge flat.
                var BGridPosition = gridXYPosition + Vector2Int.up;
                var CGridPosition = gridXYPosition + Vector2Int.right;
                var DGridPosition = gridXYPosition + Vector2Int.one;
                var ANode         = activeNodeNativeArray[AIndex];
                var BIndex        = GridPositionToIndex(BGridPosition, gridExtents);
                var CIndex        = GridPositionToIndex(CGridPosition, gridExtents);
                var DIndex        = GridPositionToIndex(DGridPosition, gridExtents);
                var BFillAmount   = BIndex >= 0 ? activeNodeNativeArray[BIndex].fillAmount : ANode.fillAmount;
                var CFillAmount   = CIndex >= 0 ? activeNodeNativeArray[CIndex].fillAmount : ANode.fillAmount;
                var DFillAmount   = DIndex >= 0 ? activeNodeNativeArray[DIndex].fillAmount : ANode.fillAmount;

                // Blends A to C and B to D across x, then those two across z; for the example
                // above this is lerp(lerp(A, C, 0.25), lerp(B, D, 0.25), 0.5).
                return Mathf.Lerp(
                    Mathf.Lerp(
                           ANode.fillAmount,
                           CFillAmount,
                           localFractionalPosition.x),
                    Mathf.Lerp(
                           BFillAmount,
                           DFillAmount,
                           localFractionalPosition.x),
                    localFractionalPosition.z);
            }

            return 0f;
        }

        /// <summary>
        /// Lets each scene sculptor rewrite the static state of nodes near it. Sculptors run in
        /// FindObjectsOfType order, and each sees the changes made by earlier ones.
        /// </summary>
        private void ApplySculptors() {
            foreach (var sculptor in FindObjectsOfType<SedimentWebSculptor>()) {
                // Maps web-local points into sculptor-local space; its inverse maps sculptor space
                // back into web space.
                var sedimentWebToSculptor = sculptor.transform.worldToLocalMatrix * transform.localToWorldMatrix;
                var sculptorToSedimentWeb = sedimentWebToSculptor.inverse;
                var sculptorContext       = new SedimentWebSculptor.NodeProcessContext() {
                    sedimentWebTransform = transform,
                    sedimentWebToSculptor = sedimentWebToSculptor,
                    sculptorToSedimentWeb = sculptorToSedimentWeb,
                };
                
                // This works out the grid ranges we want to iterate over then iterates over them.
                var bounds = sculptor.outerBounds;
                var localSculptorCenter = sculptorToSedimentWeb.MultiplyPoint(bounds.center);
                // Radius in cells of the bounds' half-diagonal. Extents magnitude 2.3 with
                // edgeLength 1 gives radius 3, a 7 × 7 block around the centre cell.
                var gridRangeToProcess = Mathf.CeilToInt(bounds.extents.magnitude / edgeLength);
                var roundedDownCenter = (int3)floor(localSculptorCenter / edgeLength);
                // BoundsInt x and y hold grid column and row; z is a single layer, so only 2D
                // positions are enumerated.
                var gridBoundsToProcess = new BoundsInt(roundedDownCenter.x - gridRangeToProcess, roundedDownCenter.z - gridRangeToProcess, 0, gridRangeToProcess * 2 + 1, gridRangeToProcess * 2 + 1, 1);
                foreach (var gridPosition in gridBoundsToProcess.allPositionsWithin) {
                    // Cells of the block that fall off the grid are skipped.
                    var gridIndex = GridPositionToIndex((Vector2Int)gridPosition, gridExtents);
                    if (gridIndex >= 0) {
                        var state          = nodeStaticStates[gridIndex];
                        nodeStaticStates[gridIndex] = sculptor.ProcessNode(state, sculptorContext);
                    }
                }
            }
        }

        /// <summary>
        /// Registers with SedimentWebSystem, rebuilds the grid, then allocates the persistent
        /// native arrays the jobs use; OnDisable disposes the same set.
        /// </summary>
        private void OnEnable() {
            SedimentWebSystem.AddSedimentWeb(this);
            
            OnValidate();
            
            nodeStaticStatesNativeArray = new NativeArray<WebNodeStaticState>(nodeStaticStates, Allocator.Persistent);
            webNodeDataTextureNativeArray = webNodeDataTexture.GetRawTextureData<Color32>();
            // Both buffers start identical, so the first job reads valid state whichever one is
            // active.
            nodesNativeArrays[0] = new NativeArray<WebNode>(nodes, Allocator.Persistent);
            nodesNativeArrays[1] = new NativeArray<WebNode>(nodes, Allocator.Persistent);
            triangleGridOffsetLookupTableNative = new NativeArray<Vector2Int>(triangleGridOffsetLookupTable, Allocator.Persistent);
            // Sized by node count so each node owns one raycast command and one hit.
            lightToNodeRaycastCommands = new NativeArray<RaycastCommand>(nodes.Length, Allocator.Persistent);
            lightToNodeRaycastHits = new NativeArray<RaycastHit>(nodes.Length, Allocator.Persistent);
        }

        /// <summary>
        /// Jobs are completed first so none still touches the arrays being disposed; the texture
        /// view is not disposed here.
        /// </summary>
        private void OnDisable() {
            CompleteJobs();
            
            lightToNodeRaycastHits.Dispose();
            lightToNodeRaycastCommands.Dispose();
            triangleGridOffsetLookupTableNative.Dispose();
            nodesNativeArrays[0].Dispose();
            nodesNativeArrays[1].Dispose();
            nodeStaticStatesNativeArray.Dispose();
            
            SedimentWebSystem.RemoveSedimentWeb(this);
        }

        #region Jobs
        /// <summary>
        /// Builds one raycast per node from the light to the node's current world position, but
        /// only for nodes inside the cone and range; other nodes keep a default command.
        /// </summary>
        [BurstCompile]
        struct PrepareRaycastCommandsJob : IJobParallelFor {
            [ReadOnly]      public Matrix4x4            worldMatrix;
            [ReadOnly]      public SpotlightInfo        spotlightInfo;
            [ReadOnly]      public Vector3              spotlightOriginWorldSpace;
            [ReadOnly]      public Vector3              spotlightDirectionWorldSpace;
            [ReadOnly]      public NativeArray<WebNode> webNodes;
            [ReadOnly]      public int                  layerMask;
            [WriteOnly] public NativeArray<RaycastCommand> raycastCommands;
            
            public void Execute(int index) {
                var node            = webNodes[index];
                // Uses the current positions from the active buffer, converted to world space; the
                // range test here uses world distance.
                var nodeWorldPosition  = worldMatrix.MultiplyPoint(node.localCurrentPosition);
                var nodeWorldDirection  = (nodeWorldPosition - spotlightOriginWorldSpace);
                // Cosine falls as the angle grows from 0 to 180°, so a larger dot means a narrower
                // angle to the light axis.
                var angleToNode = Vector3.Dot(nodeWorldDirection.normalized, spotlightDirectionWorldSpace);
                var distanceToNodeSq = nodeWorldDirection.sqrMagnitude;
                // Nodes outside the cone keep this default command; the update job treats a hit
                // distance of 0 as no hit.
                var raycastCommand = new RaycastCommand();
                // This is our check- the cosine of the angle is proportional to the angle, so we can compare
                // without doing an expensive arccos to get the angle
                // The same works for the distance - we can compare the squared distances to avoid a sqrt for each node.
                if (angleToNode > spotlightInfo.spotHalfAngleCosineSpace && distanceToNodeSq < spotlightInfo.maxDistanceSq)
                    raycastCommand = new RaycastCommand(
                        spotlightOriginWorldSpace,
                        nodeWorldDirection.normalized, // Direction into the scene from the light
                        nodeWorldDirection.magnitude, // Maximum distance - from the light to the node
                        layerMask,
                        1
                    );
                raycastCommands[index] = raycastCommand;
            }
        }
        
        /// <summary>
        /// Advances every node one frame: counts down timers, regrows from neighbours, then applies
        /// the spotlight. Results go into the other buffer, so neighbours are always read from
        /// unmodified previous state.
        /// </summary>
        [BurstCompile]
        struct UpdateWebNodesJob : IJobParallelFor {
            [ReadOnly] public float        deltaTime;
            [ReadOnly] public float        unfreezeTimeMultipier;
            [ReadOnly] public float        regrowPreventionTime;
            [ReadOnly] public float        regrowAmount;
            [ReadOnly] public float        recedeAmount;
            [ReadOnly] public float        positionDisturbanceMaxDelta;
            [ReadOnly] public float        timeToStayFrozen;
            [ReadOnly] public float        recedeBehindCollisionDistanceSq;
            [ReadOnly] public SpotlightInfo spotlightInfo;
            [ReadOnly] public Action   action;
            [ReadOnly] public Vector2Int  gridExtents;
            [ReadOnly] public float        gridMaxHeight;
            [ReadOnly] public float        gridEdgeLength;
            [ReadOnly] public NativeArray<RaycastHit>            lightToNodeRaycastHits;
            [ReadOnly] public NativeArray<WebNodeStaticState>    webNodeStaticStates;
            [ReadOnly] public NativeArray<WebNode>               webNodes;
            [WriteOnly] public NativeArray<WebNode>              webNodeResults;

            private bool IsPositionOnGrid(Vector2Int gridPosition) {
                return gridPosition.x >= 0 && gridPosition.x < gridExtents.x &&
                       gridPosition.y >= 0 && gridPosition.y < gridExtents.y;
            }

            /// <summary>
            /// Tests a segment against the forward cone by solving (D·(P−O))² = cos²·|P−O|² for P =
            /// start + t·dir, a quadratic in t with the a, b and c below. t is a distance along
            /// rayDirection when that is unit length, as Vector3.down is at the call site.
            /// </summary>
            private bool RaySegmentIntersectsCone(Vector3 rayStart, Vector3 rayDirection, float segmentLength, Vector3 coneOrigin, Vector3 coneDirection, float coneHalfAngleCosineSpace) {
                float cosTheta = Vector3.Dot(rayDirection, coneDirection);
                float cosThetaSq = coneHalfAngleCosineSpace * coneHalfAngleCosineSpace;
                // Vector from the cone's origin to the start of the ray
                Vector3 expressionA = rayStart - coneOrigin;
                float directionDotExpressionA = Vector3.Dot(coneDirection, expressionA);
                float rayDirectionDotExpressionA = Vector3.Dot(rayDirection, expressionA);
                float a = cosTheta*cosTheta - cosThetaSq;
                float b = 2f * (cosTheta * directionDotExpressionA - rayDirectionDotExpressionA * cosThetaSq);
                float c = directionDotExpressionA * directionDotExpressionA - expressionA.sqrMagnitude*cosThetaSq;
                float discriminant = b * b - 4f * a * c;
                
                // If the discriminant is negative, there are no real roots, meaning no intersection
                if (discriminant < 0) return false;
                
                // discriminantRoot holds 2a, the denominator of the quadratic formula.
                float discriminantRoot = 2f * a;
                
                // If the discriminant is 0, there is one intersection point (a tangent case)
                if (discriminant == 0) {
                    float intersectionDistance = -b / discriminantRoot;
                    
                    // Check that the intersection isn't behind the ray start or beyond the segment length
                    return intersectionDistance >= 0 && intersectionDistance <= segmentLength;
                }
                
                // There are two potential intersection points
                float sqrtDiscriminant = Mathf.Sqrt(discriminant);
                // t1 and t2 are the two crossing distances along the ray; at least one must fall
                // within the segment.
                float t1 = (-b - sqrtDiscriminant) / discriminantRoot;
                float t2 = (-b + sqrtDiscriminant) / discriminantRoot;

                // Check to see if the ray crosses through the cone's two surfaces
                if (!((t1 >= 0 && t1 <= segmentLength) || (t2 >= 0 && t2 <= segmentLength))) return false;
                
                // It's always possible for the ray crossing points to be on the upper cone which means the intersection point would be behind the cone or vice verca
                // so we need to check that the intersection is forward
                Vector3 point1 = rayStart + rayDirection*t1;
                Vector3 point2 = rayStart + rayDirection*t2;
                // The squared equation also matches the mirrored cone behind the origin. A
                // positive projection on the cone axis keeps only the forward one, and both points
                // must pass.
                bool point1InFront = Vector3.Dot(point1 - coneOrigin, coneDirection) > 0;
                bool point2InFront = Vector3.Dot(point2 - coneOrigin, coneDirection) > 0;
                    
                if (point1InFront && point2InFront) return true;
                return false;
            }

            /// <summary>
            /// Marches cell by cell in the xz plane from the start node toward the point beneath
            /// the light. Returns the first node with fill above fillThreshold, or -1 if the march
            /// leaves the grid, returns to the start, or passes the light's xz distance.
            /// </summary>
            private int FindIndexOfFirstNodeWithFill(Vector2Int startingGridPosition, Vector2 voxelToLight, Vector2 voxelToLightDirection, float fillThreshold) {
                // Find index in the move direction to step
                var position = startingGridPosition;
                var incrementMask = new Vector2Int((int)Mathf.Sign(voxelToLight.x), (int)Mathf.Sign(voxelToLight.y));
                // Ray length needed to cross one cell along each axis; a zero component gives
                // infinity, so that axis is never stepped. For direction (0.6, 0.8) and edge 1
                // this is 1.667 along x and 1.25 along y.
                var distanceFirstXGridIntersection = Mathf.Abs(gridEdgeLength / voxelToLightDirection.x);
                var distanceFirstYGridIntersection = Mathf.Abs(gridEdgeLength / voxelToLightDirection.y);
                var deltaDistances = new Vector2(distanceFirstXGridIntersection, distanceFirstYGridIntersection);
                // Starting at half a crossing treats the ray as leaving from the cell centre. In
                // the example the first crossings are at 0.833 in x and 0.625 in y, so the first
                // step is in y.
                var currentDistance = deltaDistances*0.5f;
                var sampleDelta = Vector2.zero;
                var voxelToLightSqrMagnitude = voxelToLight.sqrMagnitude;
                while (IsPositionOnGrid(position)) {
                    // Steps the axis whose next boundary is nearer; ties step y.
                    if (currentDistance.x < currentDistance.y) {
                        position.x += incrementMask.x;
                        currentDistance.x += deltaDistances.x;
                        sampleDelta.x += deltaDistances.x;
                    }
                    else {
                        position.y += incrementMask.y;
                        currentDistance.y += deltaDistances.y;
                        sampleDelta.y += deltaDistances.y;
                    }
                    // sampleDelta sums the per-axis crossing lengths, so its length tracks how far
                    // the walk has gone; beyond |voxelToLight| the cell lies past the light.
                    if (sampleDelta.sqrMagnitude >= voxelToLightSqrMagnitude) return -1; // Reached the xy origin of the voxel to light ray
                    if (!IsPositionOnGrid(position)) return -1;
                    var positionIndex = SedimentWeb.GridPositionToIndex(position, gridExtents);
                    if (positionIndex < 0 || positionIndex >= webNodes.Length) return -1;
                    var testNodeStaticState = webNodeStaticStates[positionIndex];
                    var testNode = webNodes[positionIndex];
                    if (testNodeStaticState.gridPosition == startingGridPosition) return -1; // Reached the starting voxel
                    if (testNode.fillAmount > fillThreshold) return positionIndex;
                }

                return -1;
            }

            public void Execute(int index) {
                var state                 = webNodeStaticStates[index];
                var node                  = webNodes[index];
                var result                 = node;
                var upGridPosition       = state.gridPosition + Vector2Int.up;
                var downGridPosition     = state.gridPosition + Vector2Int.down;
                var rightGridPosition    = state.gridPosition + Vector2Int.right;
                var leftGridPosition     = state.gridPosition + Vector2Int.left;
                var upIndex              = SedimentWeb.GridPositionToIndex(upGridPosition, gridExtents);
                var downIndex            = SedimentWeb.GridPositionToIndex(downGridPosition, gridExtents);
                var rightIndex           = SedimentWeb.GridPositionToIndex(rightGridPosition, gridExtents);
                var leftIndex            = SedimentWeb.GridPositionToIndex(leftGridPosition, gridExtents);
                // In-grid neighbour count: 2 at a corner, 3 on an edge and 4 inside. Extents of at
                // least 2 keep it above 0.
                var neighbourCountX      = (state.gridPosition.x <= 0 ? 0 : 1) + (state.gridPosition.x < gridExtents.x - 1 ? 1 : 0);
                var neighbourCountY      = (state.gridPosition.y <= 0 ? 0 : 1) + (state.gridPosition.y < gridExtents.y - 1 ? 1 : 0);
                var numDirectionsToEvalFor = neighbourCountX + neighbourCountY;
                var upNode               = upIndex    >= 0 ? webNodes[upIndex]    : node;
                var downNode             = downIndex  >= 0 ? webNodes[downIndex]  : node;
                var rightNode            = rightIndex >= 0 ? webNodes[rightIndex] : node;
                var leftNode             = leftIndex  >= 0 ? webNodes[leftIndex]  : node;
                // sample regrow prevention math
                result.freezeTimer             = max(0, node.freezeTimer - deltaTime);
                result.regrowPreventionTimer   = max(0, node.regrowPreventionTimer - deltaTime);

                // Regrowth happens only when neither timer is running.
                if (result.regrowPreventionTimer <= 0f && result.freezeTimer <= 0f) {
                    var regrowNeighbourhoodAmount = 0f;
                    // Each in-grid neighbour adds its fill scaled by how far its freeze has worn
                    // off: a node just frozen adds 0, and an unfrozen one adds its full fill.
                    if (upIndex    >= 0) regrowNeighbourhoodAmount += upNode.fillAmount    * (1f - upNode.freezeTimer / timeToStayFrozen);
                    if (downIndex  >= 0) regrowNeighbourhoodAmount += downNode.fillAmount  * (1f - downNode.freezeTimer / timeToStayFrozen);
                    if (rightIndex >= 0) regrowNeighbourhoodAmount += rightNode.fillAmount * (1f - rightNode.freezeTimer / timeToStayFrozen);
                    if (leftIndex  >= 0) regrowNeighbourhoodAmount += leftNode.fillAmount  * (1f - leftNode.freezeTimer / timeToStayFrozen);
                    
                    // Averages over in-grid neighbours. Example: an interior node whose unfrozen
                    // neighbours have fills 1, 1, 0.5 and 0 sums 2.5, giving 0.625; with
                    // regrowAmount 0.016 / 3 ≈ 0.0053, fill rises by about 0.0033 this frame.
                    var normaliseNeigbourhood = 1f / numDirectionsToEvalFor;
                    regrowNeighbourhoodAmount *= normaliseNeigbourhood;
                    regrowNeighbourhoodAmount += node.connectedNodeAmount * normaliseNeigbourhood;
                    
                    if (regrowNeighbourhoodAmount > 0f) {
                        var fillDelta = regrowAmount * regrowNeighbourhoodAmount;
                        var newFill   = math.clamp(node.fillAmount + fillDelta, 0f, state.maxFill);
                        result.fillAmount            = newFill;
                        // The offset returns toward zero at a rate tied to the fill gained.
                        result.positionOffset = Vector3.MoveTowards(node.positionOffset, Vector3.zero, fillDelta * positionDisturbanceMaxDelta);
                    }
                }

                // Distance and cone tests use the node's static position, not its current one.
                if (action != Action.None) {
                    // Get the direction of the light from the node
                    var lightToNode  = state.localPosition - spotlightInfo.lightOrigin;
                    float lightToNodeDistanceSq = lightToNode.sqrMagnitude;
                    var collisionPoint = lightToNodeRaycastHits[index];
                    // Length of the path from the hit point to the node. Example: a node 5 away
                    // with a hit at 3.5 gives a gap of 1.5 and is shadowed when
                    // recedeBehindCollisionDistance is 1; a hit at 4.5 gives 0.5, and the node
                    // stays lit.
                    var lightCollisionGap = Mathf.Max(0f, Mathf.Sqrt(lightToNodeDistanceSq) - collisionPoint.distance);
                
                    // Fail out if a collision was detected prior to the light reaching the voxel
                    bool hitScenery = collisionPoint.distance > 0f && lightCollisionGap * lightCollisionGap > recedeBehindCollisionDistanceSq;
                
                    // See if the light distance would reach the grid point
                    bool withinLightDistance = lightToNodeDistanceSq < spotlightInfo.maxDistanceSq;
                
                    // See if the light direction actually falls onto the voxel - start with a spherical cone test
                    bool intersectingHorizontalPolycone = Vector3.Dot(lightToNode.normalized, spotlightInfo.lightDirection) > spotlightInfo.spotHalfAngleCosineSpace;

                    bool initiallyCanRecede = true;
                    
                    // The column test catches nodes whose top lies outside the cone but whose
                    // span, going down by gridMaxHeight, crosses it.
                    if (withinLightDistance && !intersectingHorizontalPolycone && !hitScenery) {
                        // IF not inside the squash cone, but within light distance, see if it passes through the vertical polycone if we rotate it slightly down
                        intersectingHorizontalPolycone = RaySegmentIntersectsCone(
                            state.localPosition,
                            Vector3.down,
                            gridMaxHeight,
                            spotlightInfo.lightOrigin,
                            spotlightInfo.lightDirection,
                            spotlightInfo.spotHalfAngleCosineSpace);
                    };
                    // Even a lit node is shielded when a node with fill above 0.5 lies between it
                    // and the point beneath the light.
                    if (intersectingHorizontalPolycone && withinLightDistance && !hitScenery) {

                        // This is where we evaluate squash tilt direction based on fill
                        var voxelToLight  = new Vector2(-lightToNode.x,
                            -lightToNode.z);
                        var voxelToLight2dDirection = voxelToLight.normalized;
                        initiallyCanRecede = FindIndexOfFirstNodeWithFill(state.gridPosition, voxelToLight, voxelToLight2dDirection, 0.5f) < 0;
                    }
                    // All four conditions must hold for the action to take effect.
                    if (intersectingHorizontalPolycone && withinLightDistance && !hitScenery && initiallyCanRecede) {
                        if (action == Action.Recede) {
                            if (!(node.freezeTimer > 0f) ) {
                                // Strength falls with squared distance: at half the range the
                                // ratio is 0.25, so the node recedes at 0.75 of the full rate.
                                var distanceMod = 1f - Mathf.Clamp01(lightToNodeDistanceSq / spotlightInfo.maxDistanceSq);
                                // recedeAmount is deltaTime / timeToFullyRecede, about 0.053 per
                                // frame at 60 fps with the 0.3 s initializer value.
                                var fillDelta = recedeAmount * distanceMod;
                                var newFill   = math.clamp(node.fillAmount - fillDelta, 0f, state.maxFill);
                                result.fillAmount            = newFill;
                    
                                // Flattened light direction; for a light pointing straight down it
                                // normalises to zero, and the offset target becomes the origin.
                                var localLightDirection = spotlightInfo.lightDirection;
                                localLightDirection.y = 0f;
                                localLightDirection.Normalize();

                                result.positionOffset = Vector3.MoveTowards(node.positionOffset, localLightDirection * positionDisturbanceMaxDelta, fillDelta);
                                // Each lit frame restarts the regrowth delay.
                                result.regrowPreventionTimer = regrowPreventionTime;
                            }
                            else {
                                // A lit, frozen node thaws at unfreezeTimeMultiplier times normal
                                // speed, replacing the plain countdown above. With 10 and a full
                                // 10 s freeze, about 1 s of light unfreezes it; it does not recede
                                // on these frames.
                                result.freezeTimer = Mathf.Max(0f, node.freezeTimer - deltaTime*unfreezeTimeMultipier);
                            }
                        }
                        else if (action == Action.Freeze) {
                            // Freeze resets the timer to full, including for nodes that were
                            // already partly frozen.
                            result.freezeTimer             = timeToStayFrozen;
                        }
                    }
                }

                // Example: maxHeight 1 and fill 0.4 put the node at y 0.4 before the offset is
                // added.
                result.localCurrentPosition = new Vector3(
                    state.localPosition.x,
                    state.localPosition.y * result.fillAmount,
                    state.localPosition.z
                ) + result.positionOffset;
                
                webNodeResults[index] = result;
            }
        }
        
        /// <summary>
        /// Packs each node into one RGBA32 pixel. Array index matches texel because a mipless
        /// texture's raw data is row-major, like GridPositionToIndex.
        /// </summary>
        [BurstCompile]
        struct UpdateTextureDataJob : IJobParallelFor {
            [ReadOnly] public NativeArray<WebNodeStaticState> webNodeStaticStates;
            [ReadOnly] public NativeArray<WebNode>            webNodes;
            [ReadOnly] public float                      positionDisturbanceMaxDelta;
            [ReadOnly] public float                      timeToStayFrozen;
            [WriteOnly] public NativeArray<Color32>           webDataTexture;

            public void Execute(int index) {
                var state = webNodeStaticStates[index];
                var node = webNodes[index];
                
                var redirectionVector = node.positionOffset / positionDisturbanceMaxDelta;
                
                // A maxFill of 0 reports red as full rather than dividing by zero.
                var filledFraction = 1f;
                if (state.maxFill > 0f) filledFraction = node.fillAmount / state.maxFill;
                
                // Red is the fill fraction, green the remaining freeze fraction, blue maxFill, and
                // alpha the offset length as a fraction of the maximum disturbance.
                webDataTexture[index] = new Color32(
                    (byte)(filledFraction * 255),
                    (byte)(Mathf.Clamp01(node.freezeTimer/timeToStayFrozen)*255),
                    (byte)(state.maxFill / 1f * 255),
                    (byte)(redirectionVector.magnitude * 255)
                );
            }
        }
        #endregion Jobs

        #region Scheduling
        private JobHandle prepareRaycastCommandsJobHandle;
        private JobHandle raycastCommandsJobHandle;
        private JobHandle updateWebNodesJobHandle;
        private JobHandle updateTextureDataJobHandle;
        private JobHandle waitOnJobHandle;
        private PrepareRaycastCommandsJob prepareRaycastCommandsJob;
        private UpdateWebNodesJob  updateWebNodesJob;
        private UpdateTextureDataJob updateTextureDataJob;

        /// <summary>
        /// Builds this frame's job chain after dependsOnJobHandle and returns the final handle.
        /// CompleteJobs must run before the next call, because both use activeNodeArrayIndex to
        /// pick buffers.
        /// </summary>
        internal JobHandle ScheduleJobs(JobHandle dependsOnJobHandle = default) {
            updateWebNodesJob = new UpdateWebNodesJob() {
                deltaTime = Time.deltaTime,
                recedeAmount = Time.deltaTime / timeToFullyRecede,
                regrowAmount = Time.deltaTime / timeToFullyRegrow,
                unfreezeTimeMultipier = unfreezeTimeMultiplier,
                regrowPreventionTime = timeBeforeRegrowthStarts,
                recedeBehindCollisionDistanceSq = recedeBehindCollisionDistance*recedeBehindCollisionDistance,
                positionDisturbanceMaxDelta = maxNodePositionDisturbance,
                timeToStayFrozen             = timeToStayFrozen,
                action                       = currentAction,
                gridExtents                  = gridExtents,
                gridMaxHeight                = maxHeight,
                gridEdgeLength               = edgeLength,
                spotlightInfo                = currentSpotlight,

                lightToNodeRaycastHits       = lightToNodeRaycastHits,
                webNodeStaticStates          = nodeStaticStatesNativeArray,
                webNodes                     = nodesNativeArrays[activeNodeArrayIndex],
                webNodeResults               = nodesNativeArrays[(activeNodeArrayIndex + 1)%2],
            };
            updateTextureDataJob = new UpdateTextureDataJob() {
                webDataTexture               = webNodeDataTextureNativeArray,
                timeToStayFrozen             = timeToStayFrozen,
                positionDisturbanceMaxDelta = maxNodePositionDisturbance,

                webNodes                     = updateWebNodesJob.webNodeResults,
                webNodeStaticStates          = nodeStaticStatesNativeArray,
            };

            // Raycasts are prepared and run only when a spotlight action is pending; otherwise the
            // update job never reads the hits.
            if (currentAction != Action.None) {
                prepareRaycastCommandsJob = new PrepareRaycastCommandsJob() {
                    raycastCommands = lightToNodeRaycastCommands,
                    spotlightInfo = currentSpotlight,
                    layerMask = layersToCheck,
                    webNodes = activeNodeNativeArray,
                    worldMatrix = transform.localToWorldMatrix,
                    spotlightOriginWorldSpace = transform.TransformPoint(currentSpotlight.lightOrigin),
                    spotlightDirectionWorldSpace = transform.TransformDirection(currentSpotlight.lightDirection),
                };
                prepareRaycastCommandsJobHandle = prepareRaycastCommandsJob.Schedule(lightToNodeRaycastCommands.Length, 32, dependsOnJobHandle);
                // One command per job batch; the hits are complete before the update job starts.
                raycastCommandsJobHandle = RaycastCommand.ScheduleBatch(lightToNodeRaycastCommands, lightToNodeRaycastHits, 1, prepareRaycastCommandsJobHandle);
                updateWebNodesJobHandle = updateWebNodesJob.Schedule(nodes.Length, 32, raycastCommandsJobHandle);
            }
            else {
                updateWebNodesJobHandle = updateWebNodesJob.Schedule(nodes.Length, 32, dependsOnJobHandle);
            }
            
            // Last job in the chain, so its handle covers every earlier job.
            updateTextureDataJobHandle = updateTextureDataJob.Schedule(nodes.Length, 32, updateWebNodesJobHandle);
            waitOnJobHandle = updateTextureDataJobHandle;
            return waitOnJobHandle;
        }

        /// <summary>
        /// Finishes the frame: waits for the chain, uploads the texture's CPU data without updating
        /// mipmaps, makes the written buffer active and clears the action.
        /// </summary>
        internal void CompleteJobs() {
            waitOnJobHandle.Complete();
            
            webNodeDataTexture.Apply(false);
            
            activeNodeArrayIndex++;
            activeNodeArrayIndex %= nodesNativeArrays.Length;

            currentAction = Action.None;
        }

        private void OnDrawGizmos() {
            DebugMeshOnDrawGizmos();
        }

        /// <summary>
        /// In play mode the mesh is destroyed and rebuilt on every draw to follow the moving nodes.
        /// </summary>
        private void DebugMeshOnDrawGizmos() {
            if (!enableDebugSurfaceMesh) return;

            if (Application.isPlaying)
            {
                if (debugMesh != null) Destroy(debugMesh);
                debugMesh = GenerateDebugMesh();
            }
            
            if (debugMesh != null) {
                // The mesh is in local space, so the gizmo matrix places it with the web.
                Gizmos.matrix=transform.localToWorldMatrix;
                Gizmos.DrawMesh(debugMesh);
            }
        }
        
        /// <summary>
        /// Two triangles per cell with six unshared vertices, in the corner order of
        /// triangleGridOffsetLookupTable; a 4 × 4 grid gives 9 cells and 54 vertices.
        /// </summary>
        Mesh GenerateDebugMesh() {
            Mesh generateMesh = new Mesh();
            var vertexBuilder = new List<Vector3>(nodes.Length);
            var fullPolygonIndices = new List<int>();
            for (int y = 0; y < gridExtents.y; y++) {
                for (int x = 0; x < gridExtents.x; x++) {
                    // Only cells that have a right and an upper neighbour produce quads.
                    if (x < gridExtents.x-1 && y < gridExtents.y-1) {
                        var bottomLeftPos    = new Vector2Int(x, y);
                        var bottomLeft  =  GetDebugWebNodePosition(bottomLeftPos);
                        var topLeft = GetDebugWebNodePosition(bottomLeftPos + Vector2Int.up);
                        var bottomRight       = GetDebugWebNodePosition(bottomLeftPos + Vector2Int.right);
                        var topRightPos  = GetDebugWebNodePosition(bottomLeftPos+ Vector2Int.one);
                        AddNodeWebVertex(bottomLeft, fullPolygonIndices, vertexBuilder);
                        AddNodeWebVertex(topLeft, fullPolygonIndices, vertexBuilder);
                        AddNodeWebVertex(bottomRight, fullPolygonIndices, vertexBuilder);
                        AddNodeWebVertex(topLeft, fullPolygonIndices, vertexBuilder);
                        AddNodeWebVertex(topRightPos, fullPolygonIndices, vertexBuilder);
                        AddNodeWebVertex(bottomRight, fullPolygonIndices, vertexBuilder);
                    }
                }
            }
            
            // Apply the modified vertices to the mesh
            generateMesh.vertices = vertexBuilder.ToArray();
            generateMesh.triangles = fullPolygonIndices.ToArray();
            generateMesh.RecalculateNormals();

            return generateMesh;
            
            // Appends a vertex and indexes it at once, so every triangle corner gets its own
            // vertex.
            void AddNodeWebVertex(Vector3 webNode, List<int> fp, List<Vector3> vb) {
                vb.Add(webNode);
                fp.Add(vb.Count-1);
            }
        }
        
        /// <summary>
        /// Returns the running node position in play mode once the native arrays exist; otherwise
        /// it returns the static position with its height scaled by maxFill.
        /// </summary>
        Vector3 GetDebugWebNodePosition(Vector2Int gridPosition) {
            this.GetWebNodeFromGridPosition(gridPosition, out var nodeStatic,
                out var nodeDynamic);
            if (Application.isPlaying && activeNodeNativeArray.IsCreated) return nodeDynamic.localCurrentPosition;
            var retVal = nodeStatic.localPosition;
            retVal.y *= nodeStatic.maxFill;
            return retVal;
        }

        private void OnDrawGizmosSelected() {
        }  
 
        #endregion Scheduling
    }
}

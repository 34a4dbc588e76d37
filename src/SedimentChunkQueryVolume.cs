/*
 * Keeps a box-shaped query region in step with its transform and gets sediment fill results for it
 * from EnvironmentalSedimentSystem. OnEnable creates two persistent int accumulators and registers
 * the volume. The system reads worldObb, worldAabb, resultContainers and needsUpdate through the
 * listener interface and returns results through OnAsyncQueryResult. Any validation or transform
 * change recomputes the bounds, clears hasResult and sets hasChanged, which stays set until the
 * next async result arrives. QueryChunks runs a synchronous query with the same box.
 */
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

using static Brivatia.QueryMethods;

namespace Brivatia {
    [RequireComponent(typeof(TransformChangeDetector))]
    public class SedimentChunkQueryVolume : MonoBehaviour, ITransformChangeListener, ISedimentChunkAsyncQueryListener
    {
        public float3 boxSize;
        public static readonly Color debugColor = new Color(0.6f, 0.2f, 0.9f);
        
        private bool hasChanged;
        
        public Bounds localObb { get; private set; }
        public Bounds worldAabb { get; private set; }
        
        public bool hasResult { get; private set; }
        public SedimentChunk.QueryResult queryResult { get; private set; }

        private void Reset()
        {
            boxSize = new float3(1);
            hasResult = false;
        }

        void CalculateBounds()
        {
            // localObb is centred at the origin and sized boxSize times localScale per axis, so a
            // boxSize of (1, 1, 1) with scale (2, 1, 1) gives query extents of (1, 0.5, 0.5).
            // worldAabb instead encloses the unscaled box transformed by the full local-to-world
            // matrix.
            localObb = new Bounds(float3.zero, boxSize * transform.localScale);
            worldAabb = Bounding.LocalToWorldBounds(transform.localToWorldMatrix, new Bounds(float3.zero, boxSize));
        }

        void OnValidate()
        {
            CalculateBounds();
            hasResult = false;
            hasChanged = true;
        }
        
        public void DoValidate()
        {
            OnValidate();
        }

        void OnEnable()
        {
            // The accumulators are created before registration, so the containers handed out
            // through resultContainers already exist. The isCreated checks stop a repeated
            // OnEnable from allocating them again.
            if (!nodesWithFillAccumulator.isCreated) nodesWithFillAccumulator = new NativeAccumulatorInt(Allocator.Persistent);
            if (!nodesWithCapacityAccumulator.isCreated) nodesWithCapacityAccumulator = new NativeAccumulatorInt(Allocator.Persistent);

            EnvironmentalSedimentSystem.AddChunkQuery(this);
            CalculateBounds();
            hasResult = false;
            hasChanged = true;
        }

        void OnDisable()
        {
            // Unregisters before disposing, the reverse of the order in OnEnable.
            EnvironmentalSedimentSystem.RemoveChunkQuery(this);

            if (nodesWithCapacityAccumulator.isCreated) nodesWithCapacityAccumulator.Dispose();
            if (nodesWithFillAccumulator.isCreated) nodesWithFillAccumulator.Dispose();
        }

        void OnDrawGizmos()
        {
            var color = debugColor;
            color.a = 0.05f;
            Gizmos.color = color;

            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawCube(Vector3.zero, boxSize);
        }
        
        public void TransformChanged()
        {
            DoValidate();
            hasResult = false;
            hasChanged = true;
        }

        private NativeAccumulatorInt nodesWithFillAccumulator;
        private NativeAccumulatorInt nodesWithCapacityAccumulator;
        
        SedimentChunk.QueryObb ISedimentChunkAsyncQueryListener.worldObb => new SedimentChunk.QueryObb
        {
            center = transform.position,
            rotation = transform.rotation,
            extents = localObb.extents
        };
        
        SedimentChunk.QueryJobResultContainers ISedimentChunkAsyncQueryListener.resultContainers => new SedimentChunk.QueryJobResultContainers()
        {
            nodesWithCapacityAccumulator = nodesWithCapacityAccumulator,
            nodesWithFillAccumulator = nodesWithFillAccumulator
        };
        
        Bounds ISedimentChunkAsyncQueryListener.worldAabb => worldAabb;
        int ISedimentChunkAsyncQueryListener.uniqueId => GetInstanceID();
        bool ISedimentChunkAsyncQueryListener.needsUpdate => hasChanged;

        public bool QueryChunks(out SedimentChunk.QueryResult result)
        {
            var obb = new SedimentChunk.QueryObb
            {
                rotation = transform.rotation,
                center = transform.position,
                extents = localObb.extents
            };

            return EnvironmentalSedimentSystem.QueryChunks(obb, worldAabb, out result);
        }
        
        /// <summary>
        /// Returns the last delivered result and whether it is still current; after a change, the
        /// old queryResult is still returned, but with false.
        /// </summary>
        public bool TryGetAsyncQueryResult(out SedimentChunk.QueryResult result)
        {
            result = queryResult;
            return hasResult;
        }
        
        /// <summary>
        /// Clearing hasChanged makes needsUpdate false, so no new query is requested until the
        /// volume changes again.
        /// </summary>
        void ISedimentChunkAsyncQueryListener.OnAsyncQueryResult(SedimentChunk.QueryResult queryResult)
        {
            this.queryResult = queryResult;
            hasResult = true;
            hasChanged = false;
        }
    }
}

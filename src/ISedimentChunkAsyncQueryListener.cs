using UnityEngine;

namespace Brivatia {
    // A query that EnvironmentalSedimentSystem runs against the chunks each frame, answering in OnAsyncQueryResult
    public interface ISedimentChunkAsyncQueryListener
    {
        int uniqueId { get; }
        Bounds worldAabb { get; }
        /// <summary>
        /// The query shape as an oriented box in world space, given alongside the axis-aligned
        /// worldAabb.
        /// </summary>
        SedimentChunk.QueryObb worldObb { get; }
        SedimentChunk.QueryJobResultContainers resultContainers { get; }
        bool needsUpdate { get; }
        void OnAsyncQueryResult(SedimentChunk.QueryResult queryResult);
    }
}

using UnityEngine;

namespace Brivatia
{
    // A shape query that EnvironmentalSedimentSystem runs against the puddles each frame, answering in OnAsyncQueryResult
    public interface ISedimentPuddleAsyncQueryListener
    {
        int uniqueId { get; }
        Bounds worldAabb { get; }
        /// <summary>
        /// The shape tested against the puddles; worldAabb is given in world space alongside it.
        /// </summary>
        SedimentPuddle.ShapeQueryInput queryInput { get; }
        SedimentPuddle.ShapeQueryJobResultContainers resultContainers { get; }
        void OnAsyncQueryResult(SedimentPuddle.ShapeQueryResult queryResult);
    }
}

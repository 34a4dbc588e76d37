/*
 * Extension methods that classify a collider by whether its transform's direct parent carries a
 * SedimentPuddle or SedimentChunk component; a null collider or one without a parent yields false.
 */
using System;
using UnityEngine;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Jobs;
using DelaunatorSharp;
using Random = Unity.Mathematics.Random;
using Unity.Profiling;

namespace Brivatia
{
    public static class SedimentCollisionUtils
    {
        public static bool IsSedimentPuddleCollider(this Collider collider)
        {
            if (collider == null)
                return false;

            var parent = collider.transform.parent;
            
            if (parent == null)
                return false;
            
            // Only the immediate parent is checked, so colliders nested deeper under a puddle are
            // not recognized.
            return parent.GetComponent<SedimentPuddle>() != null;
        }

        public static bool IsSedimentChunkCollider(this Collider collider)
        {
            if (collider == null)
                return false;

            var parent = collider.transform.parent;
            
            if (parent == null)
                return false;
            
            return parent.GetComponent<SedimentChunk>() != null;
        }
    }
}

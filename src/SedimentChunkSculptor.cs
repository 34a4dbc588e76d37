/*
 * Keeps a world-space bounding box for a sphere, box or composite sculptor, recomputed in
 * OnValidate on inspector edits, transform moves, child changes and enabling. A composite
 * re-validates every descendant sculptor first and encloses their bounds. While playing, enabling
 * and disabling register and unregister it with EnvironmentalSedimentSystem.
 */
using System;
using UnityEngine;
using Unity.Mathematics;

namespace Brivatia
{
    [ExecuteAlways]
    [RequireComponent(typeof(TransformChangeDetector))]
    [DefaultExecutionOrder(-10)]
    [AddComponentMenu("Sediment/Sediment Chunk Sculptor")]
    public class SedimentChunkSculptor : MonoBehaviour, ITransformChangeListener
    {
        public enum Shape
        {
            Box,
            Sphere,
            Composite, // multiple sculptors
        }

        public enum Operation
        {
            Subtract,
            Union,
            Intersection,
        }

        public enum Mode
        {
            Sculpt,
            Style,
            Snapshot,
        }

        public Shape shape = Shape.Sphere;
        public Operation operationOnSediment;
        public Mode mode;
        public Bounds boxBounds;
        public float sphereRadius;
        [Range(0.0f, 1.0f)]
        public float hardness = 1.0f;
        [Range(0.0f, 1.0f)]
        public float spinStyle = 0.0f;
        [Range(0.0f, 1.0f)]
        public float scaleStyle = 0.0f;
        [Range(0.0f, 1.0f)]
        public float shrinkStyle = 0.0f;

        [Tooltip("Only apply to chunks that share the same direct parent in the hierarchy")]
        public bool restrictToHierarchy;

        [Tooltip("Use a custom parent when restricting")]
        public Transform customHierarchyParent;

        [HideInInspector]
        public Bounds worldBounds;
        
        /// <summary>
        /// Set only for Composite shapes: the number of descendant sculptors, excluding this one,
        /// found on the last validation.
        /// </summary>
        public int childSculptorCount { get; private set; }

        /// <summary>
        /// A composite with no child sculptors has no bounds to contribute, so it reports invalid.
        /// </summary>
        public bool isValid => childSculptorCount > 0 || shape != Shape.Composite;
        
        public void TransformChanged()
        {
            OnValidate();
        }

        private void OnEnable()
        {
            OnValidate();
            
            // ExecuteAlways also runs OnEnable in edit mode, so registration is limited to play
            // mode and OnDisable mirrors the same check.
            if (Application.IsPlaying(gameObject))
            {
                EnvironmentalSedimentSystem.AddChunkSculptor(this);
            }
        }

        private void OnDisable()
        {
            if (Application.IsPlaying(gameObject))
            {
                EnvironmentalSedimentSystem.RemoveChunkSculptor(this);
            }
        }

        public void Reset()
        {
            boxBounds = new Bounds(Vector3.zero, Vector3.one);
            sphereRadius = 1.0f;
        }

        public bool AllowedForChunk(SedimentChunk chunk)
        {
            if (!restrictToHierarchy)
            {
                return true;
            }
            
            // Falls back to the direct parent; with neither a custom nor a direct parent, no
            // restriction applies.
            var parent = customHierarchyParent != null ? customHierarchyParent : transform.parent;

            if (parent == null)
            {
                return true;
            }
            
            // IsChildOf is also true for deeper descendants and for the parent transform itself.
            return chunk.transform.IsChildOf(parent);
        }
        
        private void UpdateWorldBoundsFromChildSculptors(out Bounds childWorldBounds, out int childCount)
        {
            var childSculptors = GetComponentsInChildren<SedimentChunkSculptor>();
            var worldBounds = new Bounds();
            var initialized = false;
            childCount = 0;
            
            foreach (var childSculptor in childSculptors)
            {
                // GetComponentsInChildren includes this object's own sculptor; validating it here
                // would recurse back into this method endlessly.
                if (childSculptor == this)
                    continue;
                
                childSculptor.OnValidate();
                
                // The first child's bounds seed the result so the default zero-size Bounds at the
                // origin isn't enclosed; with no children that default is returned.
                if(initialized) worldBounds.Encapsulate(childSculptor.worldBounds);
                else
                {
                    worldBounds = childSculptor.worldBounds;
                    initialized = true;
                }
                childCount++;
            }
            childWorldBounds = worldBounds;
        }
        
        public void OnValidate()
        {
            switch (shape)
            {
                case Shape.Sphere:
                    // The local cube's side is the diameter, e.g. radius 1.5 gives a 3-unit cube
                    // before transforming.
                    worldBounds = Bounding.LocalToWorldBounds(transform.localToWorldMatrix, new Bounds( Vector3.zero, Vector3.one * sphereRadius * 2));
                    break;
                case Shape.Box:
                    // Forces the box onto the transform's origin, discarding any center offset set
                    // in the inspector.
                    boxBounds.center = Vector3.zero;
                    worldBounds = Bounding.LocalToWorldBounds(transform.localToWorldMatrix, boxBounds);
                    break;
                case Shape.Composite:
                    UpdateWorldBoundsFromChildSculptors(out worldBounds, out var childCount);
                    childSculptorCount = childCount;
                    break;
            }
        }

        private void OnTransformChildrenChanged()
        {
            OnValidate();
        }
    }
}

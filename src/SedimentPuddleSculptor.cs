/*
 * Keeps a world-space bounding box for a box or sphere sculpting shape that adds or subtracts. The
 * box is recomputed whenever the component is reset, validated, enabled, disabled or reparented,
 * or when its TransformChanged callback runs.
 */
using UnityEngine;

namespace Brivatia
{
    [RequireComponent(typeof(TransformChangeDetector))]
    [ExecuteAlways]
    [AddComponentMenu("Sediment/Sediment Puddle Sculptor")]
    [DefaultExecutionOrder(-10)]
    public class SedimentPuddleSculptor : MonoBehaviour, ITransformChangeListener
    {
        public enum Operation
        {
            Subtract,
            Add
        }

        public enum Shape
        {
            Box,
            Sphere
        }

        public Operation operation = Operation.Add;
        public Shape shape;
        public Bounds boxBounds;
        public float sphereRadius;

        [HideInInspector]
        public Bounds worldBounds;

        void RecalculateWorldBounds()
        {
            switch (shape)
            {
                case Shape.Box:
                {
                    // The box centre is forced to zero, so the box stays centred on the transform
                    // and only its size matters.
                    boxBounds.center = Vector3.zero;
                    worldBounds = Bounding.LocalToWorldBounds(transform.localToWorldMatrix, boxBounds);
                } break;
            
                case Shape.Sphere:
                {
                    // Sphere bounds are axis-aligned and slightly larger than the diameter, e.g.
                    // radius 0.5 gives a cube with side 1.05; rotation and scale are ignored.
                    worldBounds = new Bounds(transform.position, Vector3.one * sphereRadius * 2.1f);
                } break;
            }
        }
        
        void Reset()
        {
            boxBounds = new Bounds(Vector3.zero, Vector3.one);
            sphereRadius = 0.5f;
            RecalculateWorldBounds();
        }

        internal void OnValidate()
        {
            RecalculateWorldBounds();
        }

        void OnEnable()
        {
            RecalculateWorldBounds();
        }

        void OnDisable()
        {
            RecalculateWorldBounds();
        }

        public void TransformChanged()
        {
            RecalculateWorldBounds();
        }

        void OnTransformParentChanged()
        {
            RecalculateWorldBounds();
        }
    }
}

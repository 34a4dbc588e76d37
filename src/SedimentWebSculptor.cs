/*
 * Shapes the maximum fill of sediment web nodes with a sphere or a box, softened by a falloff
 * band. For each node handed to ProcessNode, it finds a target height along the web's vertical
 * through the node and turns it into a fraction of the node's own height. maxFill is lowered to
 * that fraction when it is smaller, so the sculptor only ever reduces maxFill. OnValidate and
 * TransformChanged keep falloffBounds, the padded local-space extent exposed as outerBounds, in
 * step with the shape settings.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Brivatia
{
    [RequireComponent(typeof(TransformChangeDetector))]
    public class SedimentWebSculptor : MonoBehaviour, ITransformChangeListener
    {
        public enum Shape
        {
            Sphere,
            Box
        }

        public Shape shape;

        [Min(0.0f)] public float innerRadius = 1.0f;
        [Min(0.0f)] public float falloffDistance = 1.0f;
        /// <summary>
        /// Exponent on the falloff weight; a higher value makes the weight drop faster away from
        /// the inner shape, e.g. 0.5 squared is 0.25.
        /// </summary>
        [Range(1.0f, 10.0f)] public float falloffPower = 2.0f;

        /// <summary>
        /// Sphere radius including the falloff band, e.g. 1 + 1 = 2.
        /// </summary>
        public float outerRadius => innerRadius + falloffDistance;

        public Bounds bounds = new Bounds(Vector3.zero, Vector3.one);

        /// <summary>
        /// Serialized so the derived extent persists without rerunning OnValidate.
        /// </summary>
        [UnityEngine.SerializeField] Bounds falloffBounds;

        public Bounds outerBounds => falloffBounds;
        
        /// <summary>
        /// For a sphere, falloffBounds is a cube of side 2 * outerRadius around the local origin.
        /// For a box, Bounds.Expand grows the size by the given amount, so falloffDistance * 2 adds
        /// falloffDistance on each side; a unit box with a falloff of 1 becomes size 3.
        /// </summary>
        public void OnValidate()
        {
            switch (shape)
            {
                case Shape.Sphere:
                    falloffBounds = new Bounds(Vector3.zero, Vector3.one * outerRadius * 2);
                    break;
                case Shape.Box:
                    falloffBounds = bounds;
                    falloffBounds.Expand(falloffDistance * 2);
                    break;
            }
        }

        /// <summary>
        /// Returns the number of hits of the ray with the sphere. The outputs are negated ray
        /// distances, and resultA is the farther hit, so origin - direction * resultA gives the far
        /// point. It assumes a normalised direction, which Ray provides.
        /// </summary>
        static int RaySphereIntersection(
            Ray ray,
            Vector3 sphereCentre,
            float sphereRadius,
            out float resultA,
            out float resultB)
        {
            resultA = 0;
            resultB = 0;

            float sphereRadiusSq = sphereRadius * sphereRadius;
            Vector3 rayToSphere = ray.origin - sphereCentre;
            float b = Vector3.Dot(ray.direction, rayToSphere);
            float discriminate = (b * b) - (rayToSphere.sqrMagnitude - sphereRadiusSq);

            // An exact tangent counts as one hit at b.
            if (discriminate == 0.0f)
            {
                resultA = b;

                return 1;
            }
            else if (discriminate > 0.0f)
            {
                // Example: origin (0,3,0) pointing down at a unit sphere on the origin gives b =
                // -3 and a discriminant of 9 - (9 - 1) = 1. That yields resultA = -4, which maps
                // to the bottom point (0,-1,0).
                resultA = b - Mathf.Sqrt(discriminate);
                resultB = b + Mathf.Sqrt(discriminate);

                return 2;
            }

            return 0;
        }

        /// <summary>
        /// Carries the web transform plus the web-to-sculptor and sculptor-to-web matrices; the box
        /// path uses the matrices and the sphere path uses the Transform.
        /// </summary>
        public class NodeProcessContext
        {
            public Transform sedimentWebTransform;
            public Matrix4x4 sedimentWebToSculptor;
            public Matrix4x4 sculptorToSedimentWeb;
        }

        /// <summary>
        /// Works in sculptor space: the node is mapped in and a ray is cast along the web's up
        /// axis. Nodes farther than falloffDistance from falloffBounds are returned unchanged.
        /// </summary>
        SedimentWeb.WebNodeStaticState ProcessNodeBox(
            SedimentWeb.WebNodeStaticState input,
            NodeProcessContext context)
        {
            Vector3 from = context.sedimentWebToSculptor.MultiplyPoint(input.localPosition);

            var ray = new Ray(from, context.sedimentWebToSculptor.MultiplyVector(Vector3.up));

            if (Mathf.Sqrt(falloffBounds.SqrDistance(from)) <= falloffDistance)
            {
                Vector3 targetLocalPos = input.localPosition;

                // Inner shape

                if (bounds.IntersectRay(ray, out float distanceToInnerIntersection))
                {
                    Vector3 intersectionPoint = from + (ray.direction * distanceToInnerIntersection);

                    // The inner target is taken only when IntersectRay reports a negative
                    // distance.
                    if (distanceToInnerIntersection < 0)
                    {
                        targetLocalPos = context.sculptorToSedimentWeb.MultiplyPoint(intersectionPoint);
                    }
                }

                // Outer shape

                if (falloffDistance > 0.0f)
                {
                    // The falloff weight comes from the node's distance to the closest point on
                    // the inner box, measured in web space. At distance 0 the weight is 1, and at
                    // falloffDistance or more it is 0; half way with a power of 2 gives 0.25.
                    Vector3 closestPoint = bounds.ClosestPoint(from);

                    Vector3 localClosestPoint = context.sculptorToSedimentWeb.MultiplyPoint(closestPoint);
                    falloffBounds.IntersectRay(ray, out var distanceToOuterIntersection);

                    Vector3 outerIntersectionPoint = from + (ray.direction * distanceToOuterIntersection);

                    Vector3 localOuterIntersectionPoint = context.sculptorToSedimentWeb.MultiplyPoint(outerIntersectionPoint);

                    float distance = (localClosestPoint - input.localPosition).magnitude;
                    float normalisedDistance = 1.0f - Mathf.Clamp01(distance / falloffDistance);

                    // Lerps from the node toward where the ray meets the outer box. This replaces
                    // any inner target set above.
                    targetLocalPos = Vector3.Lerp(input.localPosition, localOuterIntersectionPoint, Mathf.Pow(normalisedDistance, falloffPower));
                }

                // Final fill
                float fill = Mathf.Clamp01(targetLocalPos.y / input.localPosition.y);
                // Fill is the target height over the node's height in web space, clamped to 0..1;
                // for example, a target y of 1 on a node at y 4 gives 0.25.
                input.maxFill = Mathf.Min(input.maxFill, fill);
            }
            return input;
        }

        /// <summary>
        /// Works in world space. It casts a ray down the web's vertical from the node and targets
        /// the far hit on the inner sphere. With a falloff band it instead blends toward the far
        /// hit on the outer sphere.
        /// </summary>
        SedimentWeb.WebNodeStaticState ProcessNodeSphere(
            SedimentWeb.WebNodeStaticState input,
            NodeProcessContext context)
        {
            float outerRadiusSq = outerRadius * outerRadius;

            // Input pos in world space of this Transform
            var worldPos = context.sedimentWebTransform.TransformPoint(input.localPosition);

            // Vector to the centre of this transform
            var cToSphere = (worldPos - transform.position);

            // Build a ray in the height direction from the target position
            var ray = new Ray(worldPos, -context.sedimentWebTransform.up);

            // Squared distnace so we only calc sqrt for outside mostly
            float dist = cToSphere.sqrMagnitude;

            //If we can intersect with the target sphere
            if (dist < outerRadiusSq)
            {
                // hit == 1, or 2 positions extruding from each sphere
                int innerHit = RaySphereIntersection(
                    ray, transform.position, innerRadius,
                    out float aInner, out float bInner);

                int outerHit = RaySphereIntersection(
                    ray, transform.position, outerRadius,
                    out float aOuter, out float bOuter);

                var farInnerPos = Vector3.zero;
                var farOuterPos = Vector3.zero;

                if (innerHit > 0)
                {
                    // we Use a far away point to fully saturate the distnace we need to saturate
                    // So we dont have different heights based on how far points are away from the input
                    farInnerPos = ray.origin - ray.direction * aInner;
                }

                if (outerHit > 0)
                {
                    // same thing, but for outer, so we can create a falloff from this position.
                    farOuterPos = ray.origin - ray.direction * aOuter;
                }

                var targetNodeWorldPosition = farInnerPos;

                // With a falloff band, the outer-sphere blend replaces the inner target entirely.
                // For example, an inner radius of 1, a falloff of 1 and a node 1.5 from the centre
                // gives 1 - 0.5 = 0.5, squared 0.25, so the target lies a quarter of the way from
                // the node to the outer far hit.
                if (falloffDistance > 0.0f)
                {
                    // if we want to do falloff we need to linear interpolate by
                    // distance between the two positions
                    float x = cToSphere.magnitude;

                    float normalizedDiff = 1.0f - Mathf.Clamp01((x - innerRadius) / falloffDistance);
                    targetNodeWorldPosition = Vector3.Lerp(ray.origin, farOuterPos, Mathf.Pow(normalizedDiff, falloffPower));
                }

                // move targetNodeWorldPosition back into the space of the SedimentWeb
                var localTargetPos = context.sedimentWebTransform.InverseTransformPoint(targetNodeWorldPosition);

                float fill = Mathf.Clamp01(localTargetPos.y / input.localPosition.y);

                input.maxFill = Mathf.Min(fill, input.maxFill);
            }

            return input;
        }

        /// <summary>
        /// Chooses the path for the current shape; an enum value outside both cases returns the
        /// node unchanged.
        /// </summary>
        public SedimentWeb.WebNodeStaticState ProcessNode(SedimentWeb.WebNodeStaticState input, NodeProcessContext context)
        {
            switch (shape)
            {
                case Shape.Sphere:
                    return ProcessNodeSphere(input, context);
                case Shape.Box:
                    return ProcessNodeBox(input, context);
            }
            return input;
        }

        /// <summary>
        /// Recomputes falloffBounds whenever this is called.
        /// </summary>
        public void TransformChanged()
        {
            OnValidate();
        }
    }
}

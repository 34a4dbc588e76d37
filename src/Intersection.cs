using Unity.Mathematics;

namespace Brivatia
{
    public static class Intersection
    {
        /// <summary>
        /// Whether the point is inside the cylinder whose middle is <paramref name="centre"/>, running along <paramref name="axis"/>
        /// for <paramref name="height"/> in total (half above the centre, half below), with the given radius.
        /// </summary>
        public static bool IsPointInsideCylinder(float3 point, float3 centre, float3 axis, float height, float radius)
        {
            // The axis need not be unit length. A zero axis normalizes to NaN, and both
            // comparisons below are then false.
            float3 direction = math.normalize(axis);
            float3 offset = point - centre;
            float alongAxis = math.dot(offset, direction);
            if (math.abs(alongAxis) > height * 0.5f)
            {
                return false;
            }

            float3 fromAxis = offset - alongAxis * direction;
            // Squared lengths avoid a square root. Points exactly on the curved surface count as
            // inside.
            return math.lengthsq(fromAxis) <= radius * radius;
        }
    }
}

using Unity.Collections;
using Unity.Mathematics;

namespace Brivatia
{
    public static class GeometryUtil
    {
        public static float TriangleArea(float3 a, float3 b, float3 c)
        {
            // Half the cross product's length. E.g. a=(0,0,0), b=(2,0,0), c=(0,3,0) gives 0.5 * 6
            // = 3. Collinear points give 0.
            return 0.5f * math.length(math.cross(b - a, c - a));
        }

        /// <summary>
        /// Even-odd rule: a ray from the point towards +x crosses the polygon's edges an odd number of times when the point is inside.
        /// </summary>
        public static bool IsPointInsidePolygon(float2 point, NativeArray<float2> polygon)
        {
            bool isInside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                float2 a = polygon[i];
                float2 b = polygon[j];
                // The first test passes only for edges that straddle the point's horizontal line,
                // so b.y - a.y is never zero in the division.
                if ((a.y > point.y) != (b.y > point.y) &&
                    point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                {
                    isInside = !isInside;
                }
            }
            return isInside;
        }

        /// <summary>
        /// Intersects the segments a1-a2 and b1-b2. Returns false when they don't meet or are parallel;
        /// otherwise writes the point where they cross (end points included).
        /// </summary>
        public static bool IntersectLines(float2 a1, float2 a2, float2 b1, float2 b2, ref float2 intersection)
        {
            float2 r = a2 - a1;
            float2 s = b2 - b1;
            float denominator = r.x * s.y - r.y * s.x;
            // An exact zero test, so parallel and collinear segments both return false here.
            if (denominator == 0f)
            {
                return false;
            }

            float2 fromAToB = b1 - a1;
            // t is the fraction along a1-a2 and u the fraction along b1-b2. Both must lie in [0,
            // 1] for the crossing to be on both segments.
            float t = (fromAToB.x * s.y - fromAToB.y * s.x) / denominator;
            float u = (fromAToB.x * r.y - fromAToB.y * r.x) / denominator;
            if (t < 0f || t > 1f || u < 0f || u > 1f)
            {
                return false;
            }

            intersection = a1 + t * r;
            return true;
        }
    }
}

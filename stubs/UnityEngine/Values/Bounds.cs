// Stand-in for Unity's value types (part of the Unity stand-in, not the engine): UnityEngine.Bounds, an
// axis-aligned box stored as center and extents (half the size).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Stores the box as center and extents, so min and max are derived, and setting either one, or
    /// encapsulating a point or box, rebuilds both through SetMinMax; for example,
    /// Encapsulate((4,0,0)) on a unit box at the origin gives center (1.75,0,0) and extents
    /// (2.25,0.5,0.5).
    /// </summary>
    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 m_Center;
        Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
        public Vector3 extents { get => m_Extents; set => m_Extents = value; }
        public Vector3 min { get => m_Center - m_Extents; set => SetMinMax(value, max); }
        public Vector3 max { get => m_Center + m_Extents; set => SetMinMax(min, value); }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        public void Encapsulate(Vector3 point)
        {
            SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.m_Center - bounds.m_Extents);
            Encapsulate(bounds.m_Center + bounds.m_Extents);
        }

        public void Expand(float amount)
        {
            amount *= 0.5f;
            m_Extents += new Vector3(amount, amount, amount);
        }

        public bool Intersects(Bounds bounds)
        {
            Vector3 aMin = min, aMax = max, bMin = bounds.min, bMax = bounds.max;
            return aMin.x <= bMax.x && aMax.x >= bMin.x
                && aMin.y <= bMax.y && aMax.y >= bMin.y
                && aMin.z <= bMax.z && aMax.z >= bMin.z;
        }

        // Squared distance from the point to the box; 0 inside.
        public float SqrDistance(Vector3 point)
        {
            Vector3 d = point - m_Center;
            float sqr = 0f;
            sqr += SqrOutside(d.x, m_Extents.x);
            sqr += SqrOutside(d.y, m_Extents.y);
            sqr += SqrOutside(d.z, m_Extents.z);
            return sqr;
        }

        static float SqrOutside(float d, float extent)
        {
            float outside = d < -extent ? d + extent : d > extent ? d - extent : 0f;
            return outside * outside;
        }

        // The point of the box closest to the given point (the point itself when inside).
        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return new Vector3(
                Mathf.Clamp(point.x, lo.x, hi.x), Mathf.Clamp(point.y, lo.y, hi.y), Mathf.Clamp(point.z, lo.z, hi.z));
        }

        // Slab test as in Unity: distance is where the ray enters the box, negative when its origin is inside.
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            Vector3 p = m_Center - ray.origin;
            Vector3 dir = ray.direction;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                float pi = i == 0 ? p.x : i == 1 ? p.y : p.z;
                float di = i == 0 ? dir.x : i == 1 ? dir.y : dir.z;
                float ei = i == 0 ? m_Extents.x : i == 1 ? m_Extents.y : m_Extents.z;
                float f = 1f / di;
                float t0 = (pi + ei) * f;
                float t1 = (pi - ei) * f;
                float near = t0 < t1 ? t0 : t1;
                float far = t0 < t1 ? t1 : t0;
                if (near > tMin)
                {
                    tMin = near;
                }
                if (far < tMax)
                {
                    tMax = far;
                }
                if (tMin > tMax || tMax < 0f)
                {
                    return false;
                }
            }
            distance = tMin;
            return true;
        }

        public static bool operator ==(Bounds lhs, Bounds rhs) => lhs.m_Center == rhs.m_Center && lhs.m_Extents == rhs.m_Extents;
        public static bool operator !=(Bounds lhs, Bounds rhs) => !(lhs == rhs);

        public bool Equals(Bounds other) => m_Center.Equals(other.m_Center) && m_Extents.Equals(other.m_Extents);
        public override bool Equals(object other) => other is Bounds b && Equals(b);
        public override int GetHashCode() => m_Center.GetHashCode() ^ (m_Extents.GetHashCode() << 2);
        public override string ToString() => FormattableString.Invariant($"Center: {m_Center}, Extents: {m_Extents}");
    }
}

// A small replacement for the DelaunatorSharp package (not served by the registry): Delaunay triangulation with halfedges.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace DelaunatorSharp
{
    // Triangles holds 3 point indices per triangle, wound as the package winds them: clockwise with Y up
    // (counter-clockwise on a Y-down screen). Halfedge e runs from Triangles[e] to Triangles[NextHalfedge(e)];
    // Halfedges[e] is the opposite halfedge in the neighbouring triangle, or -1 on the convex hull.
    // Points that repeat an earlier point are left out of the triangles, as the package does.
    public class Delaunator
    {
        /// <summary>
        /// Only the points, triangles and halfedges are kept. The package's Hull array and helpers
        /// such as PreviousHalfedge, GetEdges, GetHullPoints and GetVoronoiCells have no
        /// counterpart in this stub.
        /// </summary>
        public IPoint[] Points { get; private set; }
        public int[] Triangles { get; private set; }
        public int[] Halfedges { get; private set; }

        public Delaunator(IPoint[] points)
        {
            if (points.Length < 3)
            {
                throw new ArgumentOutOfRangeException(nameof(points), "Need at least 3 points");
            }
            Points = points;
            var x = new double[points.Length];
            var y = new double[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                x[i] = points[i].X;
                y[i] = points[i].Y;
            }
            // Triangles come from Bowyer-Watson insertion rather than the package's sweep-hull
            // method. For the same points, the order of the triangles may therefore differ from
            // the package's output. Where four or more points share a circle, as the corners of a
            // square grid cell do, the chosen diagonal may differ too.
            var triangles = new BowyerWatson(x, y).Run();

            // Reverse the counter-clockwise triangles of the construction to the package's winding.
            Triangles = new int[triangles.Count];
            for (int t = 0; t < triangles.Count; t += 3)
            {
                Triangles[t] = triangles[t];
                Triangles[t + 1] = triangles[t + 2];
                Triangles[t + 2] = triangles[t + 1];
            }

            Halfedges = new int[Triangles.Length];
            var edges = new Dictionary<long, int>(Triangles.Length);
            for (int e = 0; e < Triangles.Length; e++)
            {
                edges[(long)Triangles[e] * points.Length + Triangles[NextHalfedge(e)]] = e;
            }
            for (int e = 0; e < Triangles.Length; e++)
            {
                long twin = (long)Triangles[NextHalfedge(e)] * points.Length + Triangles[e];
                Halfedges[e] = edges.TryGetValue(twin, out int opposite) ? opposite : -1;
            }
        }

        public int NextHalfedge(int e) => e % 3 == 2 ? e - 2 : e + 1;

        public int TriangleOfEdge(int e) => e / 3;

        public IEnumerable<ITriangle> GetTriangles()
        {
            for (int t = 0; t < Triangles.Length / 3; t++)
            {
                yield return new Triangle(t, new[] { Points[Triangles[3 * t]], Points[Triangles[3 * t + 1]], Points[Triangles[3 * t + 2]] });
            }
        }
    }

    // Bowyer-Watson insertion with one vertex at infinity (Ghost): every hull edge has a ghost triangle beyond
    // it, so the result covers the convex hull exactly. Points go in along a Hilbert curve and are located by
    // walking from the last new triangle. The orientation and in-circle tests fall back to exact integer
    // arithmetic where doubles are too close to call, so grids and collinear points are safe. Triangles here are
    // counter-clockwise; edge i of triangle t runs from vertex i to vertex i + 1 and its neighbour across that
    // edge is m_Adjacent[3t + i].
    internal sealed class BowyerWatson
    {
        const int Ghost = -1;

        readonly double[] m_X;
        readonly double[] m_Y;
        readonly double m_DuplicateDistance;
        int[] m_Vertices = new int[0];
        int[] m_Adjacent = new int[0];
        bool[] m_Alive = new bool[0];
        int[] m_CavityStamp = new int[0];
        int[] m_TestedStamp = new int[0];
        int m_Count;
        int m_Stamp;
        int m_Last;
        readonly Stack<int> m_Free = new Stack<int>();
        readonly List<int> m_Cavity = new List<int>();
        readonly List<(int from, int to, int outside, int outsideEdge)> m_Boundary = new List<(int, int, int, int)>();
        readonly Dictionary<int, int> m_ByFrom = new Dictionary<int, int>();
        readonly Dictionary<int, int> m_ByTo = new Dictionary<int, int>();

        internal BowyerWatson(double[] x, double[] y)
        {
            m_X = x;
            m_Y = y;
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            for (int i = 0; i < x.Length; i++)
            {
                minX = Math.Min(minX, x[i]);
                minY = Math.Min(minY, y[i]);
                maxX = Math.Max(maxX, x[i]);
                maxY = Math.Max(maxY, y[i]);
            }
            // Near-duplicates are judged against a tolerance scaled by the input's extent, not the
            // package's fixed absolute epsilon of 2^-52 against the previous point in its sorted
            // order. For points spanning 60 in x and 40 in y, the tolerance is (60 + 40) * 1e-13 =
            // 1e-11. A point within 1e-11 in both x and y of a vertex of the triangle holding it
            // is dropped. Points a hair apart may thus be kept or dropped differently than by the
            // package.
            m_DuplicateDistance = (maxX - minX + maxY - minY) * 1e-13;
        }

        internal List<int> Run()
        {
            var order = HilbertOrder();
            int a = order[0];
            int b = -1, c = -1;
            double farthest = 0.0, widest = 0.0;
            foreach (int i in order)
            {
                double d = Sq(m_X[i] - m_X[a]) + Sq(m_Y[i] - m_Y[a]);
                if (d > farthest)
                {
                    farthest = d;
                    b = i;
                }
            }
            if (b >= 0)
            {
                foreach (int i in order)
                {
                    double area = Math.Abs(Orient(a, b, i));
                    if (area > widest)
                    {
                        widest = area;
                        c = i;
                    }
                }
            }
            if (b < 0 || c < 0 || !(Sq(m_X[b] - m_X[a]) + Sq(m_Y[b] - m_Y[a]) > Sq(m_DuplicateDistance)))
            {
                throw new Exception("No Delaunay triangulation exists for this input.");
            }
            if (Orient(a, b, c) < 0.0)
            {
                (b, c) = (c, b);
            }

            int first = NewTriangle(a, b, c);
            var ghosts = new[] { NewTriangle(b, a, Ghost), NewTriangle(c, b, Ghost), NewTriangle(a, c, Ghost) };
            for (int i = 0; i < 3; i++)
            {
                int g = ghosts[i];
                int next = ghosts[(i + 1) % 3], previous = ghosts[(i + 2) % 3];
                Link(first, i, g, 0);
                Link(g, 1, previous, 2);
                Link(g, 2, next, 1);
            }
            m_Last = first;

            foreach (int p in order)
            {
                if (p != a && p != b && p != c)
                {
                    Insert(p);
                }
            }

            var result = new List<int>(m_Count * 3 / 2);
            for (int t = 0; t < m_Count; t++)
            {
                if (m_Alive[t] && m_Vertices[3 * t] != Ghost && m_Vertices[3 * t + 1] != Ghost && m_Vertices[3 * t + 2] != Ghost)
                {
                    result.Add(m_Vertices[3 * t]);
                    result.Add(m_Vertices[3 * t + 1]);
                    result.Add(m_Vertices[3 * t + 2]);
                }
            }
            return result;
        }

        void Insert(int p)
        {
            int start = Locate(p);
            for (int k = 0; k < 3; k++)
            {
                int v = m_Vertices[3 * start + k];
                if (v != Ghost && Math.Abs(m_X[v] - m_X[p]) <= m_DuplicateDistance && Math.Abs(m_Y[v] - m_Y[p]) <= m_DuplicateDistance)
                {
                    return;
                }
            }

            // The cavity: triangles whose circumcircle holds p, grown from the one holding p.
            m_Stamp++;
            m_Cavity.Clear();
            AddToCavity(start);
            for (int i = 0; i < m_Cavity.Count; i++)
            {
                int t = m_Cavity[i];
                for (int k = 0; k < 3; k++)
                {
                    int n = m_Adjacent[3 * t + k];
                    if (m_CavityStamp[n] != m_Stamp && m_TestedStamp[n] != m_Stamp)
                    {
                        m_TestedStamp[n] = m_Stamp;
                        if (InCircumcircle(n, p))
                        {
                            AddToCavity(n);
                        }
                    }
                }
            }

            // A safety net: should a boundary edge not face p, the triangle beyond it is taken in too.
            bool grown;
            do
            {
                grown = false;
                m_Boundary.Clear();
                for (int i = 0; i < m_Cavity.Count; i++)
                {
                    int t = m_Cavity[i];
                    for (int k = 0; k < 3; k++)
                    {
                        int n = m_Adjacent[3 * t + k];
                        if (m_CavityStamp[n] == m_Stamp)
                        {
                            continue;
                        }
                        int from = m_Vertices[3 * t + k], to = m_Vertices[3 * t + (k + 1) % 3];
                        if (from != Ghost && to != Ghost && !(Orient(from, to, p) > 0.0))
                        {
                            AddToCavity(n);
                            grown = true;
                            continue;
                        }
                        m_Boundary.Add((from, to, n, EdgeTowards(n, t)));
                    }
                }
            }
            while (grown);

            foreach (int t in m_Cavity)
            {
                m_Alive[t] = false;
                m_Free.Push(t);
            }

            m_ByFrom.Clear();
            m_ByTo.Clear();
            foreach (var edge in m_Boundary)
            {
                int t = NewTriangle(edge.from, edge.to, p);
                Link(t, 0, edge.outside, edge.outsideEdge);
                if (!m_ByFrom.TryAdd(edge.from, t) || !m_ByTo.TryAdd(edge.to, t))
                {
                    throw new Exception("Delaunay triangulation failed: the cavity of a point is not star-shaped.");
                }
                if (edge.from != Ghost && edge.to != Ghost)
                {
                    m_Last = t;
                }
            }
            foreach (var edge in m_Boundary)
            {
                int t = m_ByFrom[edge.from];
                m_Adjacent[3 * t + 1] = m_ByFrom[edge.to];
                m_Adjacent[3 * t + 2] = m_ByTo[edge.from];
            }
        }

        void AddToCavity(int t)
        {
            m_CavityStamp[t] = m_Stamp;
            m_Cavity.Add(t);
        }

        // A real triangle holding p (on its edges included), or a ghost triangle whose hull edge p lies beyond.
        int Locate(int p)
        {
            int t = m_Last;
            int limit = m_Count + 16;
            for (int step = 0; step < limit; step++)
            {
                bool moved = false;
                for (int j = 0; j < 3 && !moved; j++)
                {
                    int k = (j + step) % 3;
                    if (Orient(m_Vertices[3 * t + k], m_Vertices[3 * t + (k + 1) % 3], p) < 0.0)
                    {
                        t = m_Adjacent[3 * t + k];
                        moved = true;
                    }
                }
                if (!moved || IsGhost(t))
                {
                    return t;
                }
            }
            for (t = 0; t < m_Count; t++)
            {
                if (!m_Alive[t])
                {
                    continue;
                }
                if (IsGhost(t) ? InCircumcircle(t, p) : Orient(m_Vertices[3 * t], m_Vertices[3 * t + 1], p) >= 0.0
                    && Orient(m_Vertices[3 * t + 1], m_Vertices[3 * t + 2], p) >= 0.0 && Orient(m_Vertices[3 * t + 2], m_Vertices[3 * t], p) >= 0.0)
                {
                    return t;
                }
            }
            throw new Exception("Delaunay triangulation failed: a point lies in no triangle.");
        }

        bool IsGhost(int t) => m_Vertices[3 * t] == Ghost || m_Vertices[3 * t + 1] == Ghost || m_Vertices[3 * t + 2] == Ghost;

        // For a ghost triangle (x, y, Ghost) the "circumcircle" is the open half-plane beyond hull edge y -> x,
        // plus that edge itself.
        bool InCircumcircle(int t, int p)
        {
            int g = m_Vertices[3 * t] == Ghost ? 0 : m_Vertices[3 * t + 1] == Ghost ? 1 : m_Vertices[3 * t + 2] == Ghost ? 2 : -1;
            if (g >= 0)
            {
                int x = m_Vertices[3 * t + (g + 1) % 3], y = m_Vertices[3 * t + (g + 2) % 3];
                double side = Orient(x, y, p);
                if (side != 0.0)
                {
                    return side > 0.0;
                }
                return (m_X[p] - m_X[x]) * (m_X[y] - m_X[x]) + (m_Y[p] - m_Y[x]) * (m_Y[y] - m_Y[x]) > 0.0
                    && (m_X[p] - m_X[y]) * (m_X[x] - m_X[y]) + (m_Y[p] - m_Y[y]) * (m_Y[x] - m_Y[y]) > 0.0;
            }
            int a = m_Vertices[3 * t], b = m_Vertices[3 * t + 1], c = m_Vertices[3 * t + 2];
            double adx = m_X[a] - m_X[p], ady = m_Y[a] - m_Y[p];
            double bdx = m_X[b] - m_X[p], bdy = m_Y[b] - m_Y[p];
            double cdx = m_X[c] - m_X[p], cdy = m_Y[c] - m_Y[p];
            double alift = adx * adx + ady * ady, blift = bdx * bdx + bdy * bdy, clift = cdx * cdx + cdy * cdy;
            double det = alift * (bdx * cdy - cdx * bdy) + blift * (cdx * ady - adx * cdy) + clift * (adx * bdy - bdx * ady);
            double permanent = alift * (Math.Abs(bdx * cdy) + Math.Abs(cdx * bdy)) + blift * (Math.Abs(cdx * ady) + Math.Abs(adx * cdy))
                + clift * (Math.Abs(adx * bdy) + Math.Abs(bdx * ady));
            if (Math.Abs(det) > 1e-14 * permanent)
            {
                return det > 0.0;
            }
            var v = Exact(m_X[a], m_Y[a], m_X[b], m_Y[b], m_X[c], m_Y[c], m_X[p], m_Y[p]);
            BigInteger eadx = v[0] - v[6], eady = v[1] - v[7], ebdx = v[2] - v[6], ebdy = v[3] - v[7], ecdx = v[4] - v[6], ecdy = v[5] - v[7];
            return ((eadx * eadx + eady * eady) * (ebdx * ecdy - ecdx * ebdy) + (ebdx * ebdx + ebdy * ebdy) * (ecdx * eady - eadx * ecdy)
                + (ecdx * ecdx + ecdy * ecdy) * (eadx * ebdy - ebdx * eady)).Sign > 0;
        }

        // The given coordinates as integers over one common power of two, for exact predicates where doubles
        // are too close to call.
        static BigInteger[] Exact(params double[] values)
        {
            var mantissas = new long[values.Length];
            var exponents = new int[values.Length];
            int lowest = int.MaxValue;
            for (int i = 0; i < values.Length; i++)
            {
                long bits = BitConverter.DoubleToInt64Bits(values[i]);
                int exponent = (int)((bits >> 52) & 0x7FF);
                long mantissa = bits & 0xFFFFFFFFFFFFFL;
                if (exponent == 0)
                {
                    exponent = 1;
                }
                else
                {
                    mantissa |= 1L << 52;
                }
                mantissas[i] = bits < 0 ? -mantissa : mantissa;
                exponents[i] = exponent;
                if (mantissa != 0)
                {
                    lowest = Math.Min(lowest, exponent);
                }
            }
            var result = new BigInteger[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = mantissas[i] == 0 ? BigInteger.Zero : new BigInteger(mantissas[i]) << (exponents[i] - lowest);
            }
            return result;
        }

        // Twice the signed area of (a, b, c): positive when counter-clockwise. Edges to the ghost count as not
        // separating anything. Worked out from the edge's lower index, so that an edge and its reverse always
        // disagree exactly, rounding included.
        double Orient(int a, int b, int c)
        {
            if (a == Ghost || b == Ghost)
            {
                return 0.0;
            }
            if (a > b)
            {
                return -Orient(b, a, c);
            }
            double left = (m_X[b] - m_X[a]) * (m_Y[c] - m_Y[a]), right = (m_Y[b] - m_Y[a]) * (m_X[c] - m_X[a]);
            double det = left - right;
            if (Math.Abs(det) > 1e-15 * (Math.Abs(left) + Math.Abs(right)))
            {
                return det;
            }
            var v = Exact(m_X[a], m_Y[a], m_X[b], m_Y[b], m_X[c], m_Y[c]);
            return ((v[2] - v[0]) * (v[5] - v[1]) - (v[3] - v[1]) * (v[4] - v[0])).Sign;
        }

        int EdgeTowards(int t, int neighbour)
        {
            for (int k = 0; k < 3; k++)
            {
                if (m_Adjacent[3 * t + k] == neighbour)
                {
                    return k;
                }
            }
            throw new Exception("Delaunay triangulation failed: broken adjacency.");
        }

        void Link(int t, int edge, int other, int otherEdge)
        {
            m_Adjacent[3 * t + edge] = other;
            m_Adjacent[3 * other + otherEdge] = t;
        }

        int NewTriangle(int a, int b, int c)
        {
            int t;
            if (m_Free.Count > 0)
            {
                t = m_Free.Pop();
            }
            else
            {
                t = m_Count++;
                if (t >= m_Alive.Length)
                {
                    int capacity = Math.Max(16, m_Alive.Length * 2);
                    Array.Resize(ref m_Vertices, capacity * 3);
                    Array.Resize(ref m_Adjacent, capacity * 3);
                    Array.Resize(ref m_Alive, capacity);
                    Array.Resize(ref m_CavityStamp, capacity);
                    Array.Resize(ref m_TestedStamp, capacity);
                }
            }
            m_Vertices[3 * t] = a;
            m_Vertices[3 * t + 1] = b;
            m_Vertices[3 * t + 2] = c;
            m_Adjacent[3 * t] = m_Adjacent[3 * t + 1] = m_Adjacent[3 * t + 2] = -1;
            m_Alive[t] = true;
            m_CavityStamp[t] = 0;
            m_TestedStamp[t] = 0;
            return t;
        }

        // Point indices sorted along a Hilbert curve over the points' bounding box, so that each point is
        // found a few steps from the one before.
        int[] HilbertOrder()
        {
            int n = m_X.Length;
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                minX = Math.Min(minX, m_X[i]);
                minY = Math.Min(minY, m_Y[i]);
                maxX = Math.Max(maxX, m_X[i]);
                maxY = Math.Max(maxY, m_Y[i]);
            }
            const int side = 1 << 16;
            double scaleX = maxX > minX ? (side - 1) / (maxX - minX) : 0.0;
            double scaleY = maxY > minY ? (side - 1) / (maxY - minY) : 0.0;
            var keys = new long[n];
            var order = new int[n];
            for (int i = 0; i < n; i++)
            {
                int hx = (int)((m_X[i] - minX) * scaleX), hy = (int)((m_Y[i] - minY) * scaleY);
                long d = 0;
                for (int s = side / 2; s > 0; s /= 2)
                {
                    int rx = (hx & s) > 0 ? 1 : 0, ry = (hy & s) > 0 ? 1 : 0;
                    d += (long)s * s * ((3 * rx) ^ ry);
                    if (ry == 0)
                    {
                        if (rx == 1)
                        {
                            hx = side - 1 - hx;
                            hy = side - 1 - hy;
                        }
                        (hx, hy) = (hy, hx);
                    }
                }
                keys[i] = d * n + i;
                order[i] = i;
            }
            Array.Sort(keys, order);
            return order;
        }

        static double Sq(double v) => v * v;
    }
}

// A small replacement for the DelaunatorSharp package (not served by the registry): its point and triangle types.
using System.Collections.Generic;

namespace DelaunatorSharp
{
    public interface IPoint
    {
        double X { get; set; }
        double Y { get; set; }
    }

    public interface ITriangle
    {
        IEnumerable<IPoint> Points { get; }
        int Index { get; }
    }

    // Points is an IPoint[] underneath, as in the package, so callers may cast it.
    internal struct Triangle : ITriangle
    {
        public Triangle(int index, IPoint[] points)
        {
            Index = index;
            Points = points;
        }

        public IEnumerable<IPoint> Points { get; }
        public int Index { get; }
    }
}

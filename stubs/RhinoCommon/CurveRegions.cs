// Stand-in for RhinoCommon's Curve.PlanarClosedCurveRelationship. Both curves are sampled,
// projected onto the plane and compared with NetTopologySuite: boundaries within tolerance meet;
// otherwise one point of each curve decides whether it lies inside the other.
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;

namespace Rhino.Geometry
{
    public static class CurveRegionExtensions
    {
        extension(Curve)
        {
            public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane testPlane, double tolerance)
            {
                var a = PlanarRegions.Ring(CurveSampling.Sample(curveA, curveA.Domain).P, testPlane);
                var b = PlanarRegions.Ring(CurveSampling.Sample(curveB, curveB.Domain).P, testPlane);
                var f = GeometryFactory.Default;
                if (f.CreateLineString(a).IsWithinDistance(f.CreateLineString(b), tolerance)) return RegionContainment.MutualIntersection;
                if (PointLocation.IsInRing(a[0], b)) return RegionContainment.AInsideB;
                if (PointLocation.IsInRing(b[0], a)) return RegionContainment.BInsideA;
                return RegionContainment.Disjoint;
            }
        }
    }

    /// <summary>Points in a plane's (s, t) coordinates for NetTopologySuite.</summary>
    internal static class PlanarRegions
    {
        internal static Coordinate ToPlane(Plane plane, Point3d p)
        {
            plane.ClosestParameter(p, out double s, out double t);
            return new Coordinate(s, t);
        }

        /// <summary>The points in plane coordinates, closed back to the first.</summary>
        internal static Coordinate[] Ring(IEnumerable<Point3d> points, Plane plane)
        {
            var coords = points.Select(p => ToPlane(plane, p)).ToList();
            if (!coords[^1].Equals2D(coords[0])) coords.Add(coords[0]);
            return coords.ToArray();
        }
    }
}

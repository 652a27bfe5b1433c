// Stand-in for RhinoCommon's Intersection.CurveSelf: where a curve crosses, touches or runs along
// itself. The curve is taken as its polyline (exactly for polylines, through CurveSampling within
// the tolerance otherwise) and every pair of its segments goes through Intersection.CurveCurve,
// leaving out the vertex that neighbouring segments share.
namespace Rhino.Geometry.Intersect
{
    public static class CurveSelfIntersection
    {
        extension(Intersection)
        {
            public static CurveIntersections CurveSelf(Curve curve, double tolerance)
            {
                var (ts, pts) = CurveSampling.Sample(curve, curve.Domain, tolerance);
                int n = pts.Length - 1;
                var segments = Enumerable.Range(0, n).Select(i => new LineCurve(new Line(pts[i], pts[i + 1]), ts[i], ts[i + 1])).ToArray();
                var events = new List<IntersectionEvent>();
                for (int i = 0; i < n; i++)
                    for (int j = i + 1; j < n; j++)
                    {
                        if (segments[i].GetLength() <= tolerance || segments[j].GetLength() <= tolerance) continue;
                        Point3d? shared = j == i + 1 ? pts[j] : curve.IsClosed && i == 0 && j == n - 1 ? pts[0] : null;
                        foreach (var e in Intersection.CurveCurve(segments[i], segments[j], tolerance, tolerance))
                        {
                            // A crossing at a vertex is met by both segments there; it is kept once.
                            if (e.IsPoint && (shared is Point3d v && e.PointA.DistanceTo(v) <= tolerance || events.Any(x => x.PointA.DistanceTo(e.PointA) <= tolerance))) continue;
                            events.Add(e);
                        }
                    }
                return new CurveIntersections(events.OrderBy(e => e.ParameterA));
            }
        }
    }
}

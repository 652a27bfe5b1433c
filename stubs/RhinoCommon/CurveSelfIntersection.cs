// Stand-in for RhinoCommon's Intersection.CurveSelf: where a curve crosses, touches or runs along
// itself. The curve is taken as its polyline (exactly for polylines, through CurveSampling within
// the tolerance otherwise) and every pair of its segments is tested, leaving out the vertex that
// neighbouring segments share.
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
                var events = new List<IntersectionEvent>();
                double T(int i, double s) => ts[i] + s * (ts[i + 1] - ts[i]);
                for (int i = 0; i < n; i++)
                    for (int j = i + 1; j < n; j++)
                    {
                        var a = new Line(pts[i], pts[i + 1]);
                        var b = new Line(pts[j], pts[j + 1]);
                        if (a.Length <= tolerance || b.Length <= tolerance) continue;
                        Point3d? shared = j == i + 1 ? pts[j] : curve.IsClosed && i == 0 && j == n - 1 ? pts[0] : null;
                        // Parallel segments on one line overlap where b's ends fall on a.
                        double sb0 = a.ClosestParameter(b.From), sb1 = a.ClosestParameter(b.To);
                        double lo = Math.Max(0, Math.Min(sb0, sb1)), hi = Math.Min(1, Math.Max(sb0, sb1));
                        if (a.DistanceTo(b.From, false) <= tolerance && a.DistanceTo(b.To, false) <= tolerance && (hi - lo) * a.Length > tolerance)
                        {
                            double ta0 = b.ClosestParameter(a.PointAt(lo)), ta1 = b.ClosestParameter(a.PointAt(hi));
                            events.Add(CurveIntersections.Overlap(a.PointAt(lo), a.PointAt(hi), new Interval(T(i, lo), T(i, hi)),
                                b.PointAt(ta0), b.PointAt(ta1), new Interval(T(j, ta0), T(j, ta1))));
                            continue;
                        }
                        if (!Intersection.LineLine(a, b, out double sa, out double sb, tolerance, true)) continue;
                        var p = a.PointAt(sa);
                        if (shared is Point3d v && p.DistanceTo(v) <= tolerance) continue;
                        // A crossing at a vertex is met by both segments meeting there; it is kept once.
                        if (events.Any(e => e.PointA.DistanceTo(p) <= tolerance)) continue;
                        events.Add(CurveIntersections.Point(p, T(i, sa), b.PointAt(sb), T(j, sb)));
                    }
                return new CurveIntersections(events.OrderBy(e => e.ParameterA));
            }
        }
    }
}

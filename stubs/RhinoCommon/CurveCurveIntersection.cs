// Stand-in for RhinoCommon's Intersection.CurveCurve: both curves are sampled into polylines
// (lines and polylines exactly) and their segments intersected; crossings on smooth curves are then
// refined on the curves themselves. Parallel segments within the overlap tolerance of each other
// give overlaps, merged along curve A; points inside an overlap are dropped.
namespace Rhino.Geometry.Intersect
{
    /// <summary>
    /// Each pair of sample segments is handled in one of two ways. Non-parallel pairs go to
    /// LineLine, and the segment parameters are mapped back to curve parameters by interpolating
    /// between samples. Parallel pairs within overlapTolerance become an overlap, or a single point
    /// when they meet only within tolerance. Overlaps are merged by their start on A and become
    /// events first. A later point is skipped when its A parameter lies in an overlap or it is
    /// within tolerance of an earlier point event.
    /// </summary>
    public static class CurveCurveIntersection
    {
        extension(Intersection)
        {
            public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
            {
                var (ta, pa) = CurveSampling.Sample(curveA, curveA.Domain);
                var (tb, pb) = CurveSampling.Sample(curveB, curveB.Domain);
                var hits = new List<(double A, double B)>();
                var overlaps = new List<(Interval A, Interval B)>();
                for (int i = 1; i < pa.Length; i++)
                    for (int j = 1; j < pb.Length; j++)
                    {
                        Line la = new(pa[i - 1], pa[i]), lb = new(pb[j - 1], pb[j]);
                        double OnA(double s) => ta[i - 1] + s * (ta[i] - ta[i - 1]);
                        double OnB(double s) => tb[j - 1] + s * (tb[j] - tb[j - 1]);
                        if (la.Length <= 0 || lb.Length <= 0) continue;
                        if (Vector3d.CrossProduct(la.Direction, lb.Direction).Length > 1e-9 * la.Length * lb.Length)
                        {
                            if (Intersection.LineLine(la, lb, out double s, out double t, tolerance, true)) hits.Add((OnA(s), OnB(t)));
                            continue;
                        }
                        if (la.DistanceTo(lb.From, false) > overlapTolerance || la.DistanceTo(lb.To, false) > overlapTolerance) continue;
                        double s0 = la.ClosestParameter(lb.From), s1 = la.ClosestParameter(lb.To);
                        double lo = Math.Max(0, Math.Min(s0, s1)), hi = Math.Min(1, Math.Max(s0, s1));
                        if ((hi - lo) * la.Length > tolerance)
                            overlaps.Add((new Interval(OnA(lo), OnA(hi)), new Interval(OnB(lb.ClosestParameter(la.PointAt(lo))), OnB(lb.ClosestParameter(la.PointAt(hi))))));
                        else if ((lo - hi) * la.Length <= tolerance)
                            hits.Add((OnA(Math.Min(lo, 1)), OnB(lb.ClosestParameter(la.PointAt(Math.Min(lo, 1))))));
                    }

                var merged = new List<(Interval A, Interval B)>();
                foreach (var o in overlaps.OrderBy(o => o.A.T0))
                {
                    if (merged.Count == 0 || o.A.T0 > merged[^1].A.T1) merged.Add(o);
                    else if (o.A.T1 > merged[^1].A.T1) merged[^1] = (new Interval(merged[^1].A.T0, o.A.T1), new Interval(merged[^1].B.T0, o.B.T1));
                }
                var events = merged.Select(o => CurveIntersections.Overlap(curveA.PointAt(o.A.T0), curveA.PointAt(o.A.T1), o.A,
                    curveB.PointAt(o.B.T0), curveB.PointAt(o.B.T1), o.B)).ToList();
                bool exact = CurveSampling.IsExact(curveA) && CurveSampling.IsExact(curveB);
                foreach (var hit in hits)
                {
                    var (s, t) = exact ? hit : Refine(curveA, curveB, hit.A, hit.B);
                    Point3d a = curveA.PointAt(s), b = curveB.PointAt(t);
                    if (a.DistanceTo(b) > tolerance || merged.Any(o => o.A.T0 <= s && s <= o.A.T1)) continue;
                    if (events.Any(e => e.IsPoint && e.PointA.DistanceTo(a) <= tolerance)) continue;
                    events.Add(CurveIntersections.Point(a, s, b, t));
                }
                return new CurveIntersections(events);
            }
        }

        /// <summary>Gauss-Newton on |A(s) - B(t)|², kept only where it brings the two points closer.</summary>
        private static (double, double) Refine(Curve a, Curve b, double s, double t)
        {
            double s1 = s, t1 = t;
            for (int k = 0; k < 20; k++)
            {
                Vector3d[] da = a.DerivativeAt(s1, 1), db = b.DerivativeAt(t1, 1);
                Vector3d r = da[0] - db[0], u = da[1], v = -db[1];
                double uu = u * u, uv = u * v, vv = v * v, det = uu * vv - uv * uv;
                if (det <= 1e-12 * uu * vv) break;
                double ds = (-(r * u) * vv + (r * v) * uv) / det, dt = (-(r * v) * uu + (r * u) * uv) / det;
                s1 = Math.Clamp(s1 + ds, a.Domain.Min, a.Domain.Max);
                t1 = Math.Clamp(t1 + dt, b.Domain.Min, b.Domain.Max);
                if (Math.Abs(ds) + Math.Abs(dt) < 1e-14) break;
            }
            return a.PointAt(s1).DistanceTo(b.PointAt(t1)) < a.PointAt(s).DistanceTo(b.PointAt(t)) ? (s1, t1) : (s, t);
        }
    }
}

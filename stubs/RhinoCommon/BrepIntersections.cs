// Stand-in for RhinoCommon's Intersection.CurveBrep, for breps with planar faces (boxes, planar
// solids). The curve's polyline (exact for polylines) is tested against each face's plane; the
// face's trimmed region, from its loops, is a NetTopologySuite polygon in plane coordinates.
// Runs lying in a face's plane (within tolerance and 1 degree) are clipped to the region as
// overlaps; crossings are points.
// Curved faces are not handled and give nothing.
using NetTopologySuite.Geometries;

namespace Rhino.Geometry.Intersect
{
    public static class BrepIntersectionExtensions
    {
        extension(Intersection)
        {
            public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints, out double[] curveParameters)
            {
                var (ts, pts) = CurveSampling.Sample(curve, curve.Domain, Math.Min(tolerance, CurveSampling.Tolerance));
                var overlaps = new List<Interval>();
                var hits = new List<double>();
                var f = GeometryFactory.Default;
                foreach (var face in brep.Faces)
                {
                    if (!face.TryGetPlane(out Plane plane, tolerance)) continue;
                    LinearRing Ring(BrepLoop loop)
                    {
                        var uv = loop.To2dCurve();
                        return f.CreateLinearRing(PlanarRegions.Ring(CurveSampling.Sample(uv, uv.Domain).P.Select(q => face.PointAt(q.X, q.Y)), plane));
                    }
                    var region = f.CreatePolygon(Ring(face.OuterLoop), face.Loops.Where(l => l.LoopType == BrepLoopType.Inner).Select(Ring).ToArray());
                    void Hit(double t)
                    {
                        if (region.IsWithinDistance(f.CreatePoint(PlanarRegions.ToPlane(plane, curve.PointAt(t))), tolerance)) hits.Add(t);
                    }
                    var d = pts.Select(plane.DistanceTo).ToArray();
                    for (int i = 1; i < pts.Length; i++)
                    {
                        double ta = ts[i - 1], tb = ts[i], da = d[i - 1], db = d[i];
                        // A segment within tolerance of the plane and within 1 degree of it lies in it;
                        // steeper ones that pass through the tolerance band cross it.
                        if (Math.Abs(da) <= tolerance && Math.Abs(db) <= tolerance && Math.Abs(da - db) <= pts[i - 1].DistanceTo(pts[i]) * Math.Sin(Math.PI / 180))
                        {
                            var seg = new LineSegment(PlanarRegions.ToPlane(plane, pts[i - 1]), PlanarRegions.ToPlane(plane, pts[i]));
                            var clipped = region.Intersection(seg.ToGeometry(f));
                            for (int k = 0; k < clipped.NumGeometries; k++)
                            {
                                if (clipped.GetGeometryN(k) is not LineString piece || piece.Length == 0) continue;
                                double s0 = seg.ProjectionFactor(piece.StartPoint.Coordinate), s1 = seg.ProjectionFactor(piece.EndPoint.Coordinate);
                                overlaps.Add(new Interval(ta + Math.Min(s0, s1) * (tb - ta), ta + Math.Max(s0, s1) * (tb - ta)));
                            }
                        }
                        else if (da * db <= 0)
                        {
                            // Bisection on the signed distance finds the crossing on the curve itself.
                            for (int k = 0; k < 60; k++)
                            {
                                double tm = 0.5 * (ta + tb), dm = plane.DistanceTo(curve.PointAt(tm));
                                if (da * dm <= 0) { tb = tm; db = dm; } else { ta = tm; da = dm; }
                            }
                            Hit(0.5 * (ta + tb));
                        }
                    }
                    // A vertex nearest the plane, within tolerance and not crossing it, touches it.
                    for (int i = 0; i < pts.Length; i++)
                    {
                        bool Nearer(int j) => j < 0 || j == pts.Length || (d[i] * d[j] > 0 && Math.Abs(d[i]) <= Math.Abs(d[j]));
                        if (Math.Abs(d[i]) <= tolerance && Nearer(i - 1) && Nearer(i + 1)) Hit(ts[i]);
                    }
                }
                bool Near(double a, double b) => curve.PointAt(a).DistanceTo(curve.PointAt(b)) <= tolerance;
                var merged = new List<Interval>();
                foreach (var o in overlaps.OrderBy(o => o.T0))
                {
                    if (merged.Count > 0 && (o.T0 <= merged[^1].T1 || Near(merged[^1].T1, o.T0)))
                        merged[^1] = new Interval(merged[^1].T0, Math.Max(merged[^1].T1, o.T1));
                    else merged.Add(o);
                }
                merged.RemoveAll(o => curve.GetLength(o) <= tolerance);
                var kept = new List<double>();
                foreach (double t in hits.OrderBy(t => t))
                    if (!merged.Any(o => (t >= o.T0 && t <= o.T1) || Near(t, o.T0) || Near(t, o.T1)) && (kept.Count == 0 || !Near(kept[^1], t)))
                        kept.Add(t);
                overlapCurves = merged.Select(o => curve.Trim(o)).ToArray();
                intersectionPoints = kept.Select(curve.PointAt).ToArray();
                curveParameters = kept.ToArray();
                return true;
            }
        }
    }
}

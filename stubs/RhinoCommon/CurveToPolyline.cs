// Stand-in for RhinoCommon's Curve.ToPolyline(mainSegmentCount, subSegmentCount, maxAngleRadians,
// maxChordLengthRatio, maxAspectRatio, tolerance, minEdgeLength, maxEdgeLength, keepStartPoint).
// Each span of the curve is halved until the tangents along a piece (start, middle, end) turn by
// no more than maxAngleRadians, its midpoint is within tolerance of the chord and the chord is no
// longer than maxEdgeLength (each limit off when 0), but never into edges shorter than
// minEdgeLength. The segment counts and ratios are not used; the polyline starts at the curve's start.
namespace Rhino.Geometry
{
    public static class CurveToPolylineExtensions
    {
        extension(Curve curve)
        {
            public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio, double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint)
            {
                var pts = new List<Point3d> { curve.PointAtStart };
                for (int i = 0; i < curve.SpanCount; i++)
                {
                    Interval span = curve.SpanDomain(i);
                    Split(curve, span.T0, span.T1, maxAngleRadians, tolerance, minEdgeLength, maxEdgeLength, pts, 0);
                }
                return pts.Count < 2 ? null : new PolylineCurve(pts);
            }
        }

        private static void Split(Curve curve, double t0, double t1, double maxAngle, double tolerance, double minEdge, double maxEdge, List<Point3d> pts, int depth)
        {
            double tm = 0.5 * (t0 + t1);
            Point3d mid = curve.PointAt(tm);
            var chord = new Line(curve.PointAt(t0), curve.PointAt(t1));
            Vector3d tanMid = curve.TangentAt(tm);
            bool tooCoarse = (maxAngle > 0 && Vector3d.VectorAngle(curve.TangentAt(t0), tanMid) + Vector3d.VectorAngle(tanMid, curve.TangentAt(t1)) > maxAngle)
                || (tolerance > 0 && chord.DistanceTo(mid, true) > tolerance)
                || (maxEdge > 0 && chord.Length > maxEdge);
            if (depth < 16 && tooCoarse && chord.From.DistanceTo(mid) + mid.DistanceTo(chord.To) >= 2 * minEdge)
            {
                Split(curve, t0, tm, maxAngle, tolerance, minEdge, maxEdge, pts, depth + 1);
                Split(curve, tm, t1, maxAngle, tolerance, minEdge, maxEdge, pts, depth + 1);
            }
            else pts.Add(chord.To);
        }
    }
}

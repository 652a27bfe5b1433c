// Stand-in for RhinoCommon's Curve.Offset: lines and arcs offset exactly; other curves by moving
// their control points (loose) or through a polyline approximation within the tolerance.
namespace Rhino.Geometry
{
    public static class CurveOffset
    {
        extension(Curve curve)
        {
            /// <summary>
            /// Offsets in the plane of the normal, toward the side of the direction point. Corner and end
            /// styles are not used: every piece is moved along its own perpendicular.
            /// </summary>
            public Curve[] Offset(Point3d directionPoint, Vector3d normal, double distance, double tolerance,
                double angleTolerance, bool loose, CurveOffsetCornerStyle cornerStyle, CurveOffsetEndStyle endStyle)
            {
                curve.ClosestPoint(directionPoint, out double t);
                double d = (directionPoint - curve.PointAt(t)) * Vector3d.CrossProduct(curve.TangentAt(t), normal) < 0 ? -distance : distance;
                Point3d Moved(Curve c, double u, Point3d p)
                {
                    var side = Vector3d.CrossProduct(c.TangentAt(u), normal);
                    side.Unitize();
                    return p + side * d;
                }
                if (curve is LineCurve lc)
                    return [new LineCurve(Moved(lc, t, lc.Line.From), Moved(lc, t, lc.Line.To))];
                if (curve.TryGetArc(out Arc arc, tolerance) && arc.Plane.Normal.IsParallelTo(normal) != 0)
                {
                    // A radial move: the new radius is the moved start's distance from the centre.
                    Point3d start = Moved(curve, curve.Domain.Min, curve.PointAtStart);
                    if ((start - arc.Center) * (curve.PointAtStart - arc.Center) <= 0 || start.DistanceTo(arc.Center) <= tolerance) return [];
                    arc.Radius = start.DistanceTo(arc.Center);
                    return [new ArcCurve(arc)];
                }
                if (loose)
                {
                    var nc = curve.ToNurbsCurve();
                    for (int i = 0; i < nc.Points.Count; i++)
                        nc.Points.SetPoint(i, Moved(nc, nc.GrevilleParameter(i), nc.Points[i].Location), nc.Points.GetWeight(i));
                    return [nc];
                }
                var (ts, pts) = CurveSampling.Sample(curve, curve.Domain, tolerance);
                return [new PolylineCurve(ts.Select((u, k) => Moved(curve, u, pts[k])))];
            }
        }
    }
}

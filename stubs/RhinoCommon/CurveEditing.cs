// Stand-in for RhinoCommon Curve editing members that Rhino3dm lacks: Rebuild, Extend,
// CreateBlendCurve and MakeClosed, computed from the curve itself.
namespace Rhino.Geometry
{
    public static class CurveEditing
    {
        extension(Curve curve)
        {
            /// <summary>
            /// Least-squares fit of a clamped uniform NURBS to points along the curve (chord-length
            /// parameters), the ends kept. A point count below degree + 1 gives null, as in RhinoCommon.
            /// preserveTangents moves the second and second-last points onto the end tangent lines.
            /// </summary>
            public NurbsCurve? Rebuild(int pointCount, int degree, bool preserveTangents)
            {
                degree = Math.Max(1, degree);
                if (pointCount < degree + 1) return null;
                int n = pointCount, m = Math.Max(64, 8 * n);
                var q = Enumerable.Range(0, m).Select(k => curve.PointAt(curve.Domain.ParameterAt(k / (m - 1.0)))).ToArray();
                var u = new double[m];
                for (int k = 1; k < m; k++) u[k] = u[k - 1] + q[k - 1].DistanceTo(q[k]);
                if (u[m - 1] <= 0) return null;
                var nc = new NurbsCurve(3, false, degree + 1, n);
                for (int k = 0; k < nc.Knots.Count; k++)
                    nc.Knots[k] = Math.Clamp(k - degree + 1, 0, n - degree) / (double)(n - degree);
                // Basis function i at each sample: the curve with control point i at (1,0,0), the rest at 0
                // (a new curve's points are not initialised).
                var basis = new double[m, n];
                for (int i = 0; i < n; i++) nc.Points.SetPoint(i, Point3d.Origin);
                for (int i = 0; i < n; i++)
                {
                    nc.Points.SetPoint(i, new Point3d(1, 0, 0));
                    for (int k = 0; k < m; k++) basis[k, i] = nc.PointAt(u[k] / u[m - 1]).X;
                    nc.Points.SetPoint(i, Point3d.Origin);
                }
                // Normal equations for the inner points, solved by Gaussian elimination.
                int c = n - 2;
                var a = new double[c, c];
                var r = new Vector3d[c];
                for (int k = 0; k < m; k++)
                {
                    Vector3d rest = (Vector3d)q[k] - basis[k, 0] * (Vector3d)q[0] - basis[k, n - 1] * (Vector3d)q[m - 1];
                    for (int i = 0; i < c; i++)
                    {
                        r[i] += basis[k, i + 1] * rest;
                        for (int j = 0; j < c; j++) a[i, j] += basis[k, i + 1] * basis[k, j + 1];
                    }
                }
                for (int p = 0; p < c; p++)
                    for (int i = p + 1; i < c; i++)
                    {
                        double f = a[i, p] / a[p, p];
                        for (int j = p; j < c; j++) a[i, j] -= f * a[p, j];
                        r[i] -= f * r[p];
                    }
                for (int p = c - 1; p >= 0; p--)
                {
                    for (int j = p + 1; j < c; j++) r[p] -= a[p, j] * r[j];
                    r[p] /= a[p, p];
                }
                nc.Points.SetPoint(0, q[0]);
                nc.Points.SetPoint(n - 1, q[m - 1]);
                for (int i = 0; i < c; i++) nc.Points.SetPoint(i + 1, (Point3d)r[i]);
                if (preserveTangents && n >= 4)
                {
                    Vector3d t0 = curve.TangentAtStart, t1 = curve.TangentAtEnd;
                    nc.Points.SetPoint(1, q[0] + t0 * (((Point3d)r[0] - q[0]) * t0));
                    nc.Points.SetPoint(n - 2, q[m - 1] + t1 * (((Point3d)r[c - 1] - q[m - 1]) * t1));
                }
                nc.Domain = curve.Domain;
                return nc;
            }

            /// <summary>
            /// Straight curves grow as lines; arcs, unless the style is Line, along their circle (up to a
            /// full turn); other curves get a tangent line joined on. Closed curves are not extended.
            /// </summary>
            public Curve? Extend(CurveEnd side, double length, CurveExtensionStyle style)
            {
                if (curve.IsClosed || side == CurveEnd.None || length <= 0) return null;
                double s = side == CurveEnd.End ? 0 : length, e = side == CurveEnd.Start ? 0 : length;
                if (curve.IsLinear())
                {
                    var line = new Line(curve.PointAtStart, curve.PointAtEnd);
                    line.Extend(s, e);
                    return new LineCurve(line);
                }
                if (style != CurveExtensionStyle.Line && curve.TryGetArc(out Arc arc))
                {
                    var ad = arc.AngleDomain;
                    double grow = Math.Min((s + e) / arc.Radius, 2 * Math.PI - ad.Length) / (s + e);
                    arc.AngleDomain = new Interval(ad.T0 - s * grow, ad.T1 + e * grow);
                    return new ArcCurve(arc);
                }
                var poly = new PolyCurve();
                if (s > 0) poly.Append(new LineCurve(curve.PointAtStart - curve.TangentAtStart * s, curve.PointAtStart));
                poly.Append(curve.DuplicateCurve());
                if (e > 0) poly.Append(new LineCurve(curve.PointAtEnd, curve.PointAtEnd + curve.TangentAtEnd * e));
                return poly;
            }

            /// <summary>Closes the curve by moving its end onto its start when the gap is within tolerance.</summary>
            public bool MakeClosed(double tolerance)
                => curve.IsClosed || (curve.PointAtStart.DistanceTo(curve.PointAtEnd) <= tolerance && curve.SetEndPoint(curve.PointAtStart));
        }

        extension(Curve)
        {
            /// <summary>The blend from the end of curveA to the start of curveB; only Position (a line) is stood in for.</summary>
            public static Curve CreateBlendCurve(Curve curveA, Curve curveB, BlendContinuity continuity)
            {
                if (continuity != BlendContinuity.Position) throw new NotSupportedException("Only Position blends are stood in for.");
                return new LineCurve(curveA.PointAtEnd, curveB.PointAtStart);
            }
        }
    }
}

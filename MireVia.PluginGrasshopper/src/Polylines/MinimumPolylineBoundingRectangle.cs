/*
 * Finds the smallest-area rectangle around a polyline, measured in a reference plane. The plane is
 * taken from the input or fitted to the polyline. Vertices are mapped into the plane's XY
 * coordinates with Z dropped, which projects them flat. A 2D convex hull is built with
 * near-duplicate points merged by tolerance. Each hull edge is then tried as a rectangle side, and
 * the rectangle and the closed hull are mapped back into the plane's 3D frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using MireVia.PluginGrasshopper.Goos;
using Rhino;
using Rhino.Geometry;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Polylines
{
    public class MinimumPolylineBoundingRectangle : DiversComponent
    {
        public MinimumPolylineBoundingRectangle()
            : base("Minimum Bounding Rectangle", "MinRect", "Calculates the smallest-area rectangle that contains all points of a given polyline.", "Polylines")
        {
        }

        public override Guid ComponentGuid => new Guid("f2a1b3c4-8d9e-4a5b-b6c7-3e2d1f4a5b6c");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new ParameterComponents.Param_Polyline(), "Polyline", "P", "Polyline to enclose.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "Pl", "Reference plane for orientation. If omitted, a best-fit plane is computed from the polyline.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance used to merge coincident points when computing the intermediate convex hull. The algorithm builds this hull first because the minimum bounding rectangle is guaranteed to align with one of its edges. If omitted, document tolerance is used.", GH_ParamAccess.item);

            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddRectangleParameter("Rectangle", "R", "Smallest-area rectangle that contains all points of the input.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "Pl", "The reference plane used (either the provided one or the auto-computed best-fit plane).", GH_ParamAccess.item);
            pManager.AddParameter(new ParameterComponents.Param_Polyline(), "Convex Hull", "CH", "The convex hull polyline. The algorithm must compute it internally because the minimum-area rectangle is mathematically guaranteed to be collinear with at least one of the hull's edges.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Area", "A", "The area of the minimum bounding rectangle.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Polyline? ghPolyline = null;
            if (!DA.GetData(0, ref ghPolyline)) return;

            Plane plane = Plane.Unset;
            bool planeProvided = DA.GetData(1, ref plane);

            double tolerance = 0.01;
            if (!DA.GetData(2, ref tolerance)) tolerance = RhinoDocHelpers.GetDocTolerance(0.01);

            Rhino.Geometry.Polyline polyline = ghPolyline!.Value;

            // An input plane that is supplied but invalid is treated the same as one that is
            // missing.
            if (!planeProvided || !plane.IsValid)
            {
                plane = SharedRhino.Src.PolylineHelpers.ComputePolylinePlane(polyline);
            }

            Rectangle3d rectangle = CalculateMinimumBoundingRectangle(polyline, plane, tolerance, out Rhino.Geometry.Polyline hull3d);

            // When the rectangle is not valid, none of the four outputs is set.
            if (rectangle.IsValid)
            {
                DA.SetData(0, rectangle);
                DA.SetData(1, plane);
                DA.SetData(2, new GH_Polyline(hull3d));
                DA.SetData(3, rectangle.Area);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to calculate the minimum bounding rectangle.");
            }
        }

        public static Rectangle3d CalculateMinimumBoundingRectangle(Rhino.Geometry.Polyline polyline, Plane plane, double tolerance, out Rhino.Geometry.Polyline hull3d)
        {
            // Assigned before the early return so the out parameter always has a value, which is
            // empty on failure.
            hull3d = new Rhino.Geometry.Polyline();
            if (polyline == null || polyline.Count == 0) return Rectangle3d.Unset;

            // Mapping the plane onto WorldXY makes each point's X and Y its in-plane coordinates.
            // Discarding Z afterwards projects every point onto the plane.
            Transform orient = Transform.PlaneToPlane(plane, Plane.WorldXY);
            var pts2d = new List<Point2d>(polyline.Count);

            for (int i = 0; i < polyline.Count; i++)
            {
                Point3d p = polyline[i];
                p.Transform(orient);
                pts2d.Add(new Point2d(p.X, p.Y));
            }

            var rawHull = GetConvexHull2D(pts2d, tolerance);
            var minRect = GetMinAreaRectangleOnHull(rawHull);

            Transform back = Transform.PlaneToPlane(Plane.WorldXY, plane);

            foreach (var p2d in rawHull)
            {
                var p3d = new Point3d(p2d.X, p2d.Y, 0);
                p3d.Transform(back);
                hull3d.Add(p3d);
            }

            // The hull comes back without a repeated first point, so it is closed here by
            // appending that point unless the ends already lie within tolerance.
            if (hull3d.Count > 1)
            {
                if (hull3d[hull3d.Count - 1].DistanceToSquared(hull3d[0]) > tolerance * tolerance)
                    hull3d.Add(hull3d[0]);
            }
            
            // An empty result means no rectangle was found. The one- and two-point cases still
            // return five points.
            if (minRect.Count < 3) return Rectangle3d.Unset;

            Point3d c0 = new Point3d(minRect[0].X, minRect[0].Y, 0);
            Point3d c1 = new Point3d(minRect[1].X, minRect[1].Y, 0);
            Point3d c2 = new Point3d(minRect[2].X, minRect[2].Y, 0);

            c0.Transform(back);
            c1.Transform(back);
            c2.Transform(back);

            // The rectangle corners run c0→c1 along one side and c1→c2 along the next. Their
            // lengths give width and height, and the normalized vectors give the rectangle plane's
            // axes.
            Vector3d axisX = c1 - c0;
            Vector3d axisY = c2 - c1;

            double xLen = axisX.Length;
            double yLen = axisY.Length;

            // Degenerate hulls fall back to the plane's own axes. A two-point hull has c1 equal to
            // c2, so yLen is 0 and the rectangle is a zero-height strip along the segment. A
            // single point also has xLen 0, so both axes come from the plane.
            if (xLen > RhinoMath.ZeroTolerance) axisX /= xLen;
            else axisX = plane.XAxis;

            if (yLen > RhinoMath.ZeroTolerance) axisY /= yLen;
            else axisY = Vector3d.CrossProduct(plane.ZAxis, axisX);

            return new Rectangle3d(new Plane(c0, axisX, axisY), xLen, yLen);
        }

        /// <summary>
        /// Compares points by box distance: each coordinate may differ by at most the tolerance.
        /// Hashing rounds the coordinates onto a grid with cell size equal to the tolerance. The
        /// constructor clamps the tolerance to 1e-12 so the hash division never divides by zero.
        /// </summary>
        private class Pt2dApproxEquality : IEqualityComparer<Point2d>
        {
            private readonly double _tol;
            public Pt2dApproxEquality(double tol) { _tol = Math.Max(tol, 1e-12); }
            public bool Equals(Point2d p, Point2d q) => Math.Abs(p.X - q.X) <= _tol && Math.Abs(p.Y - q.Y) <= _tol;
            public int GetHashCode(Point2d p)
            {
                long qx = (long)Math.Round(p.X / _tol);
                long qy = (long)Math.Round(p.Y / _tol);
                // The unchecked block lets the multiplications wrap instead of throwing on
                // overflow.
                unchecked { return (int)(qx * 73856093) ^ (int)(qy * 19349663); }
            }
        }

        /// <summary>
        /// Builds a monotone-chain hull: a lower chain left to right, then an upper chain right to
        /// left. The result is counterclockwise, with no repeated closing point.
        /// </summary>
        private static List<Point2d> GetConvexHull2D(List<Point2d> pts, double tol)
        {
            var points = new List<Point2d>(pts);
            points = points.Distinct(new Pt2dApproxEquality(tol)).ToList();
            if (points.Count <= 2) return new List<Point2d>(points);
            // The chains require lexicographic order, X first and then Y.
            points.Sort(ComparePoint2d);

            var lower = new List<Point2d>();
            foreach (var p in points)
            {
                // Pops the last point while the turn toward p is clockwise or nearly straight.
                // Cross gives an area, so it is compared against tol². For example, with sorted
                // points (0,0),(0.5,0),(1,0), the cross at (1,0) is 0, so the midpoint (0.5,0) is
                // removed.
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= tol * tol)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }

            var upper = new List<Point2d>();
            for (int i = points.Count - 1; i >= 0; i--)
            {
                var p = points[i];
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= tol * tol)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }

            // The last point of each chain is the first point of the other, so both are dropped to
            // avoid duplicates when the chains are joined.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);

            lower.AddRange(upper);
            return lower;
        }

        /// <summary>
        /// Tests each hull edge as one side of the box. Each point is projected onto the unit edge
        /// direction and its left perpendicular, and the extents give that box's area. The run
        /// takes O(n²) time. The output is four corners plus the first corner again, with one- and
        /// two-point hulls padded to the same five-point form.
        /// </summary>
        private static List<Point2d> GetMinAreaRectangleOnHull(List<Point2d> hull)
        {
            List<Point2d> result = new List<Point2d>();
            if (hull == null || hull.Count == 0) return result;

            if (hull.Count == 1) 
            {
                for (int i = 0; i < 5; i++) result.Add(hull[0]);
                return result;
            }
            if (hull.Count == 2) 
            {
                result.Add(hull[0]);
                result.Add(hull[1]);
                result.Add(hull[1]);
                result.Add(hull[0]);
                result.Add(hull[0]);
                return result;
            }

            double minArea = double.PositiveInfinity;
            Point2d[]? bestBox = null;
            int n = hull.Count;

            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                Vector2d edge = hull[j] - hull[i];
                double edgeLen = edge.Length;
                // Skips zero-length edges, which would produce no usable direction.
                if (edgeLen <= RhinoMath.ZeroTolerance) continue;

                Vector2d axisX = edge / edgeLen;
                
                Vector2d axisY = new Vector2d(-axisX.Y, axisX.X);

                double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
                double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;

                foreach (var p in hull)
                {
                    double dx = p.X * axisX.X + p.Y * axisX.Y;
                    double dy = p.X * axisY.X + p.Y * axisY.Y;

                    if (dx < minX) minX = dx;
                    if (dx > maxX) maxX = dx;
                    if (dy < minY) minY = dy;
                    if (dy > maxY) maxY = dy;
                }

                double width = maxX - minX;
                double height = maxY - minY;
                double area = width * height;

                // The comparison is strict, so on a tie the first edge tested wins. For a unit
                // square whose first edge runs (0,0)→(1,0), the box spans 0..1 on both axes with
                // area 1, and the corners are (0,0),(1,0),(1,1),(0,1).
                if (area < minArea)
                {
                    minArea = area;
                    // Each corner is rebuilt from the projected extents as minX·axisX +
                    // minY·axisY, and so on, going counterclockwise from the min/min corner.
                    Point2d c0 = new Point2d(axisX.X * minX + axisY.X * minY, axisX.Y * minX + axisY.Y * minY);
                    Point2d c1 = new Point2d(axisX.X * maxX + axisY.X * minY, axisX.Y * maxX + axisY.Y * minY);
                    Point2d c2 = new Point2d(axisX.X * maxX + axisY.X * maxY, axisX.Y * maxX + axisY.Y * maxY);
                    Point2d c3 = new Point2d(axisX.X * minX + axisY.X * maxY, axisX.Y * minX + axisY.Y * maxY);
                    bestBox = new[] { c0, c1, c2, c3 };
                }
            }

            if (bestBox != null)
            {
                result.Add(bestBox[0]);
                result.Add(bestBox[1]);
                result.Add(bestBox[2]);
                result.Add(bestBox[3]);
                result.Add(bestBox[0]);
            }

            return result;
        }

        /// <summary>
        /// This is the Z component of (b−a)×(c−a). It is positive when c lies to the left of the
        /// direction a→b.
        /// </summary>
        private static double Cross(Point2d a, Point2d b, Point2d c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        private static int ComparePoint2d(Point2d a, Point2d b)
        {
            int cx = a.X.CompareTo(b.X);
            return cx != 0 ? cx : a.Y.CompareTo(b.Y);
        }
    }
}

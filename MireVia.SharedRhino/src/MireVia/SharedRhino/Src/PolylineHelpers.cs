/*
 * Static geometry routines for Rhino polylines: orientation by signed XY area, a Newell area
 * vector that feeds plane fitting and planarity checks, tangents at rail vertices, vertex-count
 * matching across a list of polylines, and point and polyline containment by ray casting in a
 * plane. ComputePolylinePlane and IsPolylinePlanar both take their normal from
 * ComputeNewellAreaVector. IsPolylineInsidePolyline repeats IsPointInsidePolyline for each inner
 * vertex. No state is held between calls, but Compatibilize inserts points into copies it has
 * already produced, so earlier outputs change as later polylines are matched.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MireVia.SharedRhino.Src
{
    /// <summary>
    /// Stateless helpers for working with <see cref="Polyline"/> closed boundary curves.
    /// Covers orientation, area vector computation, plane fitting, planarity checks and
    /// polyline compatibilization.
    /// </summary>
    public static class PolylineHelpers
    {
        #region Orientation

        /// <summary>
        /// Returns <see langword="true"/> if the polyline is counter-clockwise when
        /// viewed from the top (shoelace formula, XY-plane signed area).
        /// </summary>
        public static bool IsCounterClockwise(Polyline poly)
        {
            // Fewer than two points yields false, so such input never counts as counter-clockwise.
            if (poly == null || poly.Count < 2) return false;
            double sum = 0;
            // Sums cross terms over consecutive pairs only, with no wrap to the start, so the
            // closing edge counts only when the last point repeats the first. Example: the closed
            // unit square (0,0),(1,0),(1,1),(0,1),(0,0) gives 0+1+1+0 = 2, which is positive, so
            // counter-clockwise.
            for (int i = 0; i < poly.Count - 1; i++)
                sum += poly[i].X * poly[i + 1].Y - poly[i + 1].X * poly[i].Y;
            // Zero signed area, such as a collinear run, counts as counter-clockwise because the
            // test is >=.
            return sum >= 0;
        }

        #endregion

        #region Area Vector

        /// <summary>
        /// Computes the Newell area vector for a list of 3D points.
        /// Direction = polygon surface normal. Magnitude = approximate signed area.
        /// Used to compute a best-fit plane for possibly non-planar boundary curves.
        /// </summary>
        public static Vector3d ComputeNewellAreaVector(IList<Point3d> points)
        {
            // Fewer than three points gives the zero vector, which ComputePolylinePlane and
            // IsPolylinePlanar treat as having no usable normal.
            if (points == null || points.Count < 3)
                return Vector3d.Zero;

            int n = points.Count;
            // A repeated closing point is ignored so only distinct vertices are walked; the modulo
            // wrap below supplies the closing edge.
            if (points[0].DistanceToSquared(points[n - 1]) < 1e-30)
                n--;

            Vector3d sum = Vector3d.Zero;
            for (int i = 0; i < n; i++)
            {
                Point3d p0 = points[i];
                Point3d p1 = points[(i + 1) % n];
                // Summed cross products of consecutive positions give twice the area vector of a
                // closed loop. Example: the unit square in XY sums to (0,0,2), which halves to
                // (0,0,1).
                sum += Vector3d.CrossProduct(new Vector3d(p0), new Vector3d(p1));
            }
            sum *= 0.5;
            return sum;
        }

        #endregion

        #region Plane Fitting

        /// <summary>
        /// Computes a best-fit plane for the polyline using the Newell area vector method.
        /// </summary>
        public static Plane ComputePolylinePlane(Polyline poly)
        {
            // Fewer than three points, or a zero area vector such as from collinear points, falls
            // back to world XY.
            if (poly == null || poly.Count < 3)
                return Plane.WorldXY;

            Vector3d area = ComputeNewellAreaVector(poly);
            if (area.IsZero)
                return Plane.WorldXY;

            area.Unitize();
            // The origin is the first vertex, not the centroid, and the normal sign follows the
            // vertex winding.
            return new Plane(poly[0], area);
        }

        #endregion

        #region Planarity

        /// <summary>
        /// Returns <see langword="true"/> if all polyline points lie within
        /// <paramref name="tolerance"/> of the Newell best-fit plane.
        /// </summary>
        public static bool IsPolylinePlanar(Polyline poly, double tolerance)
        {
            if (poly == null) return false;
            // Up to three points are treated as planar without measuring anything.
            if (poly.Count <= 3) return true;

            Vector3d normal = ComputeNewellAreaVector(poly);
            // Collinear or degenerate input has no normal and is reported as non-planar.
            if (normal.IsZero) return false;

            normal.Unitize();

            Point3d center = Point3d.Origin;
            int n = poly.Count;
            // A closed polyline's duplicate end point is skipped so it does not weight the
            // centroid twice.
            int last = poly.IsClosed && n > 1 ? n - 1 : n;
            for (int i = 0; i < last; i++)
                center += new Vector3d(poly[i]);
            center /= last;

            for (int i = 0; i < last; i++)
            {
                // The dot product with the unit normal gives the signed distance from a plane
                // through the centroid, not through poly[0] as in ComputePolylinePlane.
                double dist = Vector3d.Multiply(poly[i] - center, normal);
                if (Math.Abs(dist) > tolerance)
                    return false;
            }
            return true;
        }

        #endregion

        #region Rail Tangent Helpers

        /// <summary>
        /// Returns a safe unit tangent at rail point index <paramref name="i"/>,
        /// falling back to the adjacent segment if the primary is tiny (degenerate).
        /// </summary>
        public static Vector3d GetSafeSegmentTangent(Polyline rail, int i, bool closed, double tol)
        {
            // Segment i-1 ends at vertex i, so its tangent is tried first; segment i starts there
            // and is the fallback.
            int n = rail.SegmentCount;
            if (n == 0) return Vector3d.XAxis;

            // At vertex 0, a closed rail uses its last segment, while an open rail uses segment 0
            // for both tries. Example: n=4 closed, i=0 gives j=3, k=0.
            int j = i == 0 ? (closed ? n - 1 : 0) : i - 1;
            // An index at or past the segment count clamps to segment 0 on closed rails and to the
            // last segment on open ones. Example: n=4 open, i=4 gives j=3, k=3.
            int k = i >= n ? (closed ? 0 : n - 1) : i;

            Vector3d t = rail.SegmentAt(j).UnitTangent;
            if (!t.IsTiny(tol)) return t;

            t = rail.SegmentAt(k).UnitTangent;
            if (!t.IsTiny(tol)) return t;

            // When both candidates are tiny, world X is returned, so callers always get a
            // direction.
            return Vector3d.XAxis;
        }

        #endregion

        #region Compatibilization

        /// <summary>
        /// Ensures all non-null polylines have the same vertex count by inserting
        /// points along edges where needed. Returns a list of compatible polylines.
        ///
        /// When <paramref name="alreadyCompatible"/> is <see langword="true"/>,
        /// all inputs had the same count and the returned list is a deep copy.
        /// </summary>
        public static List<Polyline> Compatibilize(
            IList<Polyline> polylines,
            double tolerance,
            out bool alreadyCompatible)
        {
            // The first pass only checks whether every non-null polyline has the same vertex
            // count. Nulls are skipped, so an all-null list counts as compatible.
            int? expectedCount = null;
            alreadyCompatible = true;

            foreach (var pl in polylines)
            {
                if (pl == null) continue;
                if (expectedCount == null)
                    expectedCount = pl.Count;
                else if (pl.Count != expectedCount.Value)
                {
                    alreadyCompatible = false;
                    break;
                }
            }

            if (alreadyCompatible)
                return polylines.Select(pl => pl?.Duplicate()).ToList();

            var result = new List<Polyline>(polylines.Count);
            // Index of the latest non-null input; its copy in result, possibly already extended,
            // is the reference for the next polyline.
            int? lastValidIndex = null;

            for (int i = 0; i < polylines.Count; i++)
            {
                if (polylines[i] == null)
                {
                    result.Add(null);
                    continue;
                }

                if (lastValidIndex == null)
                {
                    result.Add(polylines[i].Duplicate());
                    lastValidIndex = i;
                    continue;
                }

                // The reference is the previous output, not the previous input, so inserted
                // vertices carry forward to later polylines.
                Polyline reference = result[lastValidIndex.Value];
                Polyline working = polylines[i].Duplicate();

                if (working.Count != reference.Count)
                {
                    alreadyCompatible = false;

                    // Walks the reference vertices and finds a matching vertex index on the
                    // working polyline for each. Working vertices skipped between two matches
                    // become extra vertices, and matching vertices are inserted into every earlier
                    // output.
                    Polyline compatible = new Polyline { working[0] };
                    int lastMatchedIndex = 0;

                    for (int j = 1; j < reference.Count; j++)
                    {
                        int nextMatchedIndex;

                        if (j == reference.Count - 1)
                        {
                            // The last reference vertex always matches the last working vertex, so
                            // the end points line up.
                            nextMatchedIndex = working.Count - 1;
                        }
                        else
                        {
                            // A polyline parameter's integer part is the segment index, so
                            // rounding it below gives a nearby vertex index.
                            double closestParameter = working.ClosestParameter(reference[j]);

                            // On closed polylines a point near the seam can match the wrong end.
                            // Early reference vertices that land in the last quarter snap to 0,
                            // and late ones in the first quarter snap to the end. Example: working
                            // Count 8, reference Count 5, j=1 and parameter 6.5 gives 0.
                            if (working.IsClosed &&
                                closestParameter > working.Count * 0.75 &&
                                j < reference.Count * 0.25)
                                closestParameter = 0;
                            else if (working.IsClosed &&
                                     closestParameter < working.Count * 0.25 &&
                                     j > reference.Count * 0.75)
                                closestParameter = working.Count - 1;

                            // Clamping keeps the matched indices non-decreasing, so the walk never
                            // goes backwards along the working polyline.
                            if (closestParameter < lastMatchedIndex)
                                closestParameter = lastMatchedIndex;

                            nextMatchedIndex = (int)Math.Round(closestParameter);
                        }

                        for (int k = lastMatchedIndex + 1; k < nextMatchedIndex; k++)
                        {
                            Point3d p = working[k];
                            compatible.Add(p);

                            // Walks the outputs from newest to oldest. p is updated by each output
                            // in turn, so each older output receives a point derived from the
                            // newer one.
                            for (int l = result.Count - 1; l >= 0; l--)
                            {
                                if (result[l] == null) continue;

                                // Compares the direction from the output's vertex j toward p with
                                // the reversed tangent of the nearest earlier segment longer than
                                // tolerance.
                                Vector3d prevVec = FindPrevValidVector(result[l], j, tolerance);
                                var newVec = p - result[l][j];
                                double angle = 0;

                                if (newVec.Length > tolerance &&
                                    prevVec.IsValid && prevVec.Length > tolerance)
                                {
                                    newVec.Unitize();
                                    angle = Vector3d.VectorAngle(newVec, prevVec);
                                }

                                // An angle below 45 or above 135 degrees, or 0 when either vector
                                // is too short, projects p onto the segment between vertices j-1
                                // and j. Otherwise the new vertex repeats vertex j.
                                if (angle > 0.75 * Math.PI ||
                                    angle < 0.25 * Math.PI)
                                {
                                    double cp = result[l].ClosestParameter(p);
                                    if (cp > j) cp = j;
                                    else if (cp < j - 1) cp = j - 1;
                                    p = result[l].PointAt(cp);
                                }
                                else
                                {
                                    p = result[l][j];
                                }

                                // Inserting at j shifts the later vertices, which keeps this
                                // output's vertex indices in step with compatible.
                                result[l].Insert(j, p);
                            }

                            // The reference itself received an insertion at j, so j advances past
                            // it to keep pointing at the same reference vertex.
                            j++;
                        }

                        lastMatchedIndex = nextMatchedIndex;
                        compatible.Add(working[nextMatchedIndex]);
                    }

                    result.Add(compatible);
                    lastValidIndex = i;
                }
                else
                {
                    // Equal counts are taken as already matched, and the copy is added unchanged.
                    result.Add(working);
                    lastValidIndex = i;
                }
            }

            return result;
        }

        /// <summary>
        /// Scans segments backwards from startSegment-1, wrapping on closed polylines and stopping
        /// before index 0 wraps on open ones. Returns the negated unit tangent of the first segment
        /// longer than tolerance, or Vector3d.Unset if there is none.
        /// </summary>
        private static Vector3d FindPrevValidVector(Polyline polyline, int startSegment, double tolerance)
        {
            var tangent = Vector3d.Unset;
            int n = polyline.Count - 1;
            if (n <= 0) return tangent;

            for (int k = startSegment - 1; k >= -n; k--)
            {
                if (!polyline.IsClosed && k < 0) break;
                // The double modulo maps a negative k into 0..n-1. Example: n=4, k=-1 gives 3.
                int segIdx = (k % n + n) % n;
                var seg = polyline.SegmentAt(segIdx);
                if (seg.Length > tolerance)
                {
                    tangent = -seg.UnitTangent;
                    break;
                }
            }
            return tangent;
        }

        #endregion

        #region Point-in-polyline Testing

        /// <summary>
        /// Returns <see langword="true"/> if <paramref name="point"/> lies inside
        /// the planar polyline using the crossing-number (ray-casting) algorithm.
        /// The point and polyline are expected to lie in the same plane.
        /// </summary>
        public static bool IsPointInsidePolyline(Polyline polyline, Plane plane, Point3d point, double tolerance)
        {
            if (polyline == null || polyline.Count < 3) return false;

            // All tests run in the plane's 2D parameters, so points off the plane are effectively
            // projected onto it.
            plane.ClosestParameter(point, out double px, out double py);

            bool inside = false;
            int n = polyline.Count;
            // A closed polyline's repeated end point adds no edge. j starts at the last distinct
            // vertex, so the first edge tested is the wrap-around one.
            int edgeCount = polyline.IsClosed ? n - 1 : n;
            int j = edgeCount - 1;

            for (int i = 0; i < edgeCount; i++)
            {
                plane.ClosestParameter(polyline[i], out double xi, out double yi);
                plane.ClosestParameter(polyline[j], out double xj, out double yj);

                double dx = xj - xi;
                double dy = yj - yi;
                double lenSq = dx * dx + dy * dy;
                // Projects the point onto the edge, clamped to the edge's ends, to find the
                // nearest point on that edge.
                double u = 0;
                if (lenSq > 0)
                {
                    u = ((px - xi) * dx + (py - yi) * dy) / lenSq;
                    u = Math.Max(0, Math.Min(1, u));
                }
                double cx = xi + u * dx;
                double cy = yi + u * dy;

                // A point within tolerance of any edge counts as inside before the crossing test
                // is reached.
                if (Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)) <= tolerance)
                    return true;

                // Counts crossings of a ray toward +x and toggles inside at each one. The first
                // condition ensures yi differs from yj, so the division cannot be by zero.
                if ((yi > py) != (yj > py) &&
                    px < (xj - xi) * (py - yi) / (yj - yi) + xi)
                    inside = !inside;

                j = i;
            }

            return inside;
        }

        /// <summary>
        /// Returns <see langword="true"/> if every vertex of <paramref name="inner"/>
        /// lies within <paramref name="outer"/> (both assumed to be on the same plane).
        /// </summary>
        public static bool IsPolylineInsidePolyline(Polyline outer, Polyline inner, Plane plane, double tolerance)
        {
            // Only the vertices of inner are tested, and an inner polyline with no points returns
            // true.
            if (outer == null || inner == null) return false;
            for (int i = 0; i < inner.Count; i++)
            {
                if (!IsPointInsidePolyline(outer, plane, inner[i], tolerance))
                    return false;
            }
            return true;
        }

        #endregion
    }
}

/*
 * Clips a closed polyline against a sequence of planes, one plane at a time: each pass splits the
 * current shape into a front part, which becomes the input to the next plane, and a back part,
 * which is stored as a separate fragment. Once every plane has been applied, the remaining front
 * polyline and all back fragments are merged by a boolean union in UnionCurves. Each merged curve
 * is then simplified by ReduceToPolyline before being output. The tolerance decides which points
 * count as being on the plane. It also decides whether an open input is close enough to be closed
 * and whether fragments get a closing point.
 */
using MireVia.SharedRhino.Src;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MireVia.PluginGrasshopper.Components.Curves
{
    /// <summary>
    /// Marked obsolete and hidden from the toolbar, but kept loadable so that existing definitions
    /// that use its GUID still open.
    /// </summary>
    [Obsolete("This component is obsolete.", false)]
    public class OBSOLETE_260429_ClipCurves : DiversComponent
    {
        public OBSOLETE_260429_ClipCurves()
            : base("ClipCurvesWithPlanes",
                   "ClipCurves",
                   "Clip a polyline by a set of planes, keeping points on / above each plane(positive distance).",
                   "Geometry")
        { }

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public override Guid ComponentGuid => new Guid("0356f597-2223-4c06-a92e-637192b2b1d6");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Base Polyline", "P", "Polyline to clip.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Planes", "Pl", "List of clipping planes. Points with distance >= -Tolerance are kept.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Tolerance", "T",
                "Geometric tolerance used to keep points slightly behind the plane. If omitted, the Rhino document tolerance is used.",
                GH_ParamAccess.item);
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("FrontCurves", "Front", "Clipped polyline in the front of the planes (positive Z vector), or null if fully clipped.", GH_ParamAccess.list);
            pManager.AddCurveParameter("BackCurves", "Back", "Clipped polyline in the back of the planes (negative Z vector), or null if fully clipped.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve basePolyline = null;
            List<Plane> planes = new List<Plane>();
            double tolerance = 0.01;
            if (!DA.GetData(0, ref basePolyline)) return;
            if (!DA.GetDataList(1, planes)) return;
            // When no tolerance is wired in, the document helper supplies it, and 0.01 is passed
            // as the helper's argument.
            if (!DA.GetData(2, ref tolerance))
                tolerance = RhinoDocHelpers.GetDocTolerance(0.01);

            // Convert input curve to polyline (assumed planar)
            if (basePolyline is null || !basePolyline.TryGetPolyline(out Polyline basePoly))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input curve must be convertible to a polyline.");
                return;
            }
            // Three vertices is the smallest count that can describe a closed triangle, since the
            // last vertex repeats the first.
            if (!basePoly.IsValid || basePoly.Count < 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Polyline is invalid or has fewer than 3 vertices.");
                return;
            }
            if (!basePoly.IsClosed)
            {
                // A gap at or below tolerance is closed by appending the first point. For example,
                // endpoints 0.005 apart with tolerance 0.01 get closed, while a gap of 0.02 stops
                // with an error.
                if (basePoly.First.DistanceTo(basePoly.Last) <= tolerance)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Base polyline is not closed; it will be closed automatically.");
                    basePoly.Add(basePoly.First);
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Polyline endpoints are too far apart to close within the given tolerance.");
                    return;
                }
            }

            // Clipping works on a new polyline built from the base points, and this variable is
            // replaced after every plane.
            Polyline currentSubject = new Polyline(basePoly);
            List<Polyline> backFragments = new List<Polyline>();

            foreach (Plane plane in planes)
            {
                if (!plane.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "One of the planes is invalid and will be skipped.");
                    continue;
                }

                // The subject becomes empty once an earlier plane has clipped every point away, so
                // the remaining planes have nothing to cut.
                if (currentSubject.Count == 0) continue;

                Polyline front = new Polyline();
                Polyline back = new Polyline();

                // For a closed subject the last vertex duplicates the first, so it is skipped as a
                // start point. The modulo wraps the last edge back to index 0. For a closed square
                // of 5 points, cnt is 4, and j = 3 pairs index 3 with index 4.
                int cnt = currentSubject.IsClosed ? currentSubject.Count - 1 : currentSubject.Count;
                for (int j = 0; j < cnt; j++)
                {
                    Point3d A = currentSubject[j];
                    Point3d B = currentSubject[(j + 1) % currentSubject.Count];

                    // Points up to tolerance behind the plane still count as front. With tolerance
                    // 0.01, a distance of -0.005 is front and a distance of -0.02 is back.
                    bool AInside = plane.DistanceTo(A) > -tolerance;
                    bool BInside = plane.DistanceTo(B) > -tolerance;

                    if (AInside) front.Add(A);
                    else back.Add(A);

                    // When an edge crosses the plane, the crossing point is added to both sides,
                    // so each side's outline passes through the cut.
                    if (AInside != BInside)
                    {
                        Line segment = new Line(A, B);
                        if (Intersection.LinePlane(segment, plane, out double t))
                        {
                            Point3d I = segment.PointAt(t);
                            front.Add(I);
                            back.Add(I);
                        }
                    }
                }

                // Close curves
                if (front.Count > 1)
                {
                    // A fragment whose ends are farther apart than tolerance is closed by
                    // repeating its first point.
                    if (front.Last.DistanceTo(front[0]) > tolerance)
                        front.Add(front[0]);
                }
                if (back.Count > 1)
                {
                    if (back.Last.DistanceTo(back[0]) > tolerance)
                        back.Add(back[0]);
                }

                // Only the front part is carried forward to the next plane. Back parts with at
                // least two points are stored as separate fragments.
                currentSubject = new Polyline(front);
                if (back.Count > 1) backFragments.Add(back);
            }

            List<Curve> frontFragments = new List<Curve> { new PolylineCurve(currentSubject) };

            // Union + reduce
            List<Curve> unionedFront = UnionCurves(frontFragments, tolerance);
            // UnionCurves returns an empty list only when its input is empty or entirely invalid,
            // and in that case the unsimplified front curve is output unchanged.
            if (unionedFront.Count > 0)
            {
                List<Curve> cleanedFront = unionedFront
                    .Select(c => ReduceToPolyline(c, tolerance))
                    .ToList();
                DA.SetDataList(0, cleanedFront);
            }
            else
                DA.SetDataList(0, frontFragments);

            // Back fragments from different planes are unioned together, so overlapping pieces can
            // merge into fewer output curves.
            List<Curve> backPolys = backFragments.Select(pl => (Curve)new PolylineCurve(pl)).ToList();
            List<Curve> unionedBack = UnionCurves(backPolys, tolerance)
                .Select(c => ReduceToPolyline(c, tolerance))
                .ToList();
            DA.SetDataList(1, unionedBack);
        }

        // Union the valid curves; if the union yields nothing, return the original curves
        private static List<Curve> UnionCurves(IEnumerable<Curve> curves, double tolerance)
        {
            if (curves == null || !curves.Any())
                return new List<Curve>();

            // Filter only valid curves
            var validCurves = curves.Where(c => c.IsValid).ToList();
            if (validCurves.Count == 0)
                return new List<Curve>();

            // Perform boolean union
            Curve[] unioned = Curve.CreateBooleanUnion(validCurves, tolerance);

            // If nothing returned, return original input
            if (unioned == null || unioned.Length == 0)
                return new List<Curve>(curves);

            // When the union yields nothing, the fallback returns every input curve, including any
            // that were filtered out as invalid.
            return unioned.ToList();
        }

        // Moves the seam of a closed curve to its next C2 discontinuity, then applies ReduceSegments(tolerance) to simplify the PolylineCurve
        private static Curve ReduceToPolyline(Curve curve, double tolerance)
        {
            // A null curve passes straight through as null.
            if (curve == null) return null;

            // Step 1: Change closed curve seam if possible
            if (curve.GetNextDiscontinuity(Continuity.C2_continuous, curve.Domain.Min, curve.Domain.Max, out double seamParam))
            {
                // On a polyline curve every interior vertex is a C2 break, so the seam moves to
                // the first vertex after the domain start.
                curve.ChangeClosedCurveSeam(seamParam);
            }

            // Step 2: Try to convert to PolylineCurve
            if (curve.TryGetPolyline(out Polyline pl))
            {
                // Simplifies the polyline in place within the given tolerance, and the returned
                // curve is rebuilt from the reduced vertices.
                pl.ReduceSegments(tolerance);
                return new PolylineCurve(pl);
            }

            // Step 3: Leave as is if not possible
            return curve;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Curves
{
    /// <summary>
    /// Splits a curve wherever its tangent turns by more than the angle tolerance and outputs the
    /// split parameters in the input curve's own domain.
    /// </summary>
    public class ExplodeCurveWithAngleTolerance : DiversComponent
    {
        public ExplodeCurveWithAngleTolerance()
            : base(
                componentName: "Explode Curve with Angle Tolerance",
                nickname: "ExplodeCurve",
                description: "Explodes a curve into smaller segments at discontinuities sharper than a specified angle.",
                category: "Curves"
            )
        {
        }

        public override Guid ComponentGuid => new Guid("f5e4d3c2-b1a0-9876-5432-10fedcba9876");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "C", "Curve to explode.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angle Tolerance", "AT", "Angle tolerance in radians. Discontinuities sharper than this angle will cause a split. If omitted, document angle tolerance is used.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for continuity checks. If omitted, document absolute tolerance is used.", GH_ParamAccess.item);
            
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Segments", "S", "The resulting exploded curve segments.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Parameters", "P", "The curve 't' parameters where the splits occurred.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve inputCurve = null;
            // 10 degrees in radians, about 0.1745; replaced by the document angle tolerance when
            // the input is empty.
            double angleTol = System.Math.PI / 180.0 * 10.0; // Default 10 degrees
            double tolerance = 0.01;

            if (!DA.GetData(0, ref inputCurve)) return;
            
            // Retrieve optional inputs
            if (!DA.GetData(1, ref angleTol)) 
            {
                angleTol = RhinoDocHelpers.GetDocAngleTolerance(System.Math.PI / 180.0 * 10.0);
            }
            if (!DA.GetData(2, ref tolerance)) 
            {
                tolerance = RhinoDocHelpers.GetDocTolerance(0.01);
            }

            if (inputCurve == null || !inputCurve.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input curve.");
                return;
            }

            // Duplicate the curve so we don't modify the source geometry
            var crv = inputCurve.DuplicateCurve();

            // Cosine of the angle tolerance will give the largest dot product between tangents 
            // that we will consider to be 'smooth' and NOT a discontinuity.
            double cosTol = System.Math.Cos(angleTol);

            var interval = crv.Domain;

            // If curve is closed, move the seam slightly off the start to expose a kink at the original seam
            if (crv.IsClosed)
            {
                // For a closed curve the seam moves to T0 + tolerance, clamped to at most T1 -
                // tolerance. With domain [0, 1] and tolerance 0.01 the seam goes to 0.01, so a
                // kink at the old seam falls inside the domain where the search below can find it.
                double seamT = System.Math.Min(interval.T1 - tolerance, System.Math.Max(interval.T0 + tolerance, interval.T0));
                crv.ChangeClosedCurveSeam(seamT);
                interval = crv.Domain;
            }

            double tSearch = interval.T0;
            var splitPoints = new List<double>();

            // Find all discontinuities along the curve
            while (true)
            {
                // The search runs on the duplicate with a moved seam. Its parameters don't line up
                // with the input curve, so each hit is converted below.
                if (!crv.GetNextDiscontinuity(Continuity.G1_continuous, tSearch, interval.T1, cosTol, tolerance, out double tDiscon))
                {
                    break; // No more discontinuities found
                }

                // Only split on distinct points that lie strictly within the curve domain
                if (tDiscon > interval.T0 && tDiscon < interval.T1)
                {
                    // We map them back to the original source curve domain.
                    Point3d p = crv.PointAt(tDiscon);
                    // Each hit is mapped back to the input curve by closest point, so split
                    // parameters and output parameters refer to the original domain.
                    inputCurve.ClosestPoint(p, out double tSource);
                    
                    // If the source curve is closed and the discontinuity maps exactly to its start/end seam, 
                    // force it to the start parameter so `Split` treats it as a seam split without creating a zero-length segment.
                    if (inputCurve.IsClosed)
                    {
                        // On a closed input curve a hit at the end of the domain is the same place
                        // as its start, so it is stored as T0; otherwise the same seam could
                        // appear under two values.
                        if (System.Math.Abs(tSource - inputCurve.Domain.T1) <= tolerance)
                        {
                            tSource = inputCurve.Domain.T0;
                        }
                    }
                    
                    splitPoints.Add(tSource);
                }

                // Continue searching from this discontinuity
                // Add a small epsilon to ensure GetNextDiscontinuity advances past this point.
                tSearch = tDiscon;
                // Stepping one tolerance past each hit keeps the next search from returning the
                // same parameter and looping forever. Kinks closer together than the tolerance are
                // skipped.
                tSearch = System.Math.Min(tSearch + tolerance, interval.T1);
                
                // Stops once less than one tolerance of domain is left, so no split is made right
                // next to the end.
                if (interval.T1 - tSearch <= tolerance) break;
            }
            
            // Clean up duplicates that might occur due to tolerance snapping or precision
            splitPoints = splitPoints.Distinct().ToList();
            // Split gets the parameters in ascending order. Distinct only removes exact repeats,
            // not values that are merely close.
            splitPoints.Sort();

            Curve[] segments = null;

            // Split the original curve if discontinuities were found
            if (splitPoints.Count > 0)
            {
                segments = inputCurve.Split(splitPoints);
            }

            // If no splits were made (either the curve was perfectly smooth, or Split failed), return original
            if (segments == null || segments.Length == 0)
            {
                var fallback = inputCurve.DuplicateCurve();
                // When Split returns nothing for a closed curve with a single kink, the curve is
                // kept whole with its seam moved to that kink.
                if (fallback.IsClosed && splitPoints.Count == 1)
                {
                    // If it was a closed curve with exactly 1 valid discontinuity, it was a seam split
                    fallback.ChangeClosedCurveSeam(splitPoints[0]);
                }

                segments = new[] { fallback };
            }

            DA.SetDataList(0, segments);
            DA.SetDataList(1, splitPoints);
        }
    }
}

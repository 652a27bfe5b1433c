/*
 * Wraps Rhino's curve–Brep intersection as a Grasshopper component. It reads one curve, one Brep
 * and an optional tolerance, rejects null or invalid geometry with an error message, and otherwise
 * passes all three to Intersection.CurveBrep. The overlap curves, hit points and curve parameters
 * that come back are written to the three list outputs in that order, and any missing result array
 * is replaced by an empty list.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Curves
{
    public class CurveBrepIntersection : DiversComponent
    {
        public CurveBrepIntersection()
            : base(
                componentName: "Curve Brep Intersection",
                nickname: "CrvBrepX",
                description: "Computes the intersection between a curve and a Brep and returns overlap curves, intersection points, and curve parameters.",
                category: "Curves"
            )
        {
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
        /// fixed once released.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d4a33f6a-6d6f-4b3b-9d6a-3f9c1f0b7e24");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "C", "Input curve.", GH_ParamAccess.item);
            pManager.AddBrepParameter("Brep", "B", "Input Brep.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "T", "Intersection tolerance. If omitted, document absolute tolerance is used.", GH_ParamAccess.item);
            // Index 2 is the tolerance input, so this line depends on the order of the three Add
            // calls above.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Overlap Curves", "OC", "Overlap curve segments from the intersection.", GH_ParamAccess.list);
            pManager.AddPointParameter("Intersection Points", "IP", "Intersection points between curve and Brep.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Curve Parameters", "t", "Curve parameters at each intersection point.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve inputCurve = null;
            Brep inputBrep = null;
            double tolerance = 0.01;

            if (!DA.GetData(0, ref inputCurve)) return;
            if (!DA.GetData(1, ref inputBrep)) return;
            // When nothing is connected to the tolerance input, the value comes from
            // RhinoDocHelpers.GetDocTolerance with 0.01 passed in. Either way, the initial 0.01
            // above is overwritten.
            if (!DA.GetData(2, ref tolerance))
            {
                tolerance = RhinoDocHelpers.GetDocTolerance(0.01);
            }

            if (inputCurve == null || !inputCurve.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input curve.");
                // On invalid input only output 0 is set, with an empty list, so all outputs stay
                // empty for this solve.
                DA.SetDataList(0, System.Array.Empty<Curve>());
                return;
            }

            if (inputBrep == null || !inputBrep.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input Brep.");
                DA.SetDataList(0, System.Array.Empty<Curve>());
                return;
            }

            Curve[] overlapCurves;
            Point3d[] intersectionPoints;
            double[] curveParameters;

            // Results are read only from the out arrays, each of which is guarded against null
            // when the outputs are set.
            Intersection.CurveBrep(inputCurve, inputBrep, tolerance, out overlapCurves, out intersectionPoints, out curveParameters);

            // A null array becomes an empty list, so each output always receives a list rather
            // than being left unset.
            DA.SetDataList(0, overlapCurves ?? System.Array.Empty<Curve>());
            DA.SetDataList(1, intersectionPoints ?? System.Array.Empty<Point3d>());
            DA.SetDataList(2, curveParameters ?? System.Array.Empty<double>());
        }
    }
}

/*
 * Reads a list of polylines and optionally a tolerance, then hands them to a shared helper that is
 * meant to rework them into sets with matching vertex counts. Inputs that are null or invalid
 * become null placeholders, so each output slot stays aligned with its input slot. When fewer than
 * two inputs are usable, the list is passed through unchanged.
 */
using System.Linq;
using Grasshopper.Kernel;
using MireVia.PluginGrasshopper.Goos; // For GH_Polyline
using Rhino.Geometry;

namespace MireVia.PluginGrasshopper.Components.Polylines
{
    public class CompatibilizePolylines : DiversComponent
    {
        public CompatibilizePolylines()
            : base("Compatibilize Polylines", "Compatibilize",
                   "Normalizes a list of polylines by intelligently inserting points so that all output polylines share the exact same number of vertices and corresponding topology.",
                   "Polylines")
        {
        }

        public override System.Guid ComponentGuid => new System.Guid("a2b3c4d5-1e2f-4a5b-6c7d-8e9f0a1b2c3d");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new ParameterComponents.Param_Polyline(), "Polylines", "P", "List of polylines to compatibilize. Invalid inputs or nulls will be safely ignored and output as nulls.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for proximity checks. If omitted, document tolerance is used.", GH_ParamAccess.item);

            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new ParameterComponents.Param_Polyline(), "Compatibilized", "C", "The resulting polylines with matched vertices.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var ghPolylines = new System.Collections.Generic.List<GH_Polyline>();
            // Only a starting value: when the optional tolerance input is empty, the document
            // tolerance replaces it, and 0.01 is passed to that helper as its fallback.
            double tolerance = 0.01;

            if (!DA.GetDataList(0, ghPolylines)) return;
            if (!DA.GetData(1, ref tolerance)) tolerance = SharedRhino.Src.RhinoDocHelpers.GetDocTolerance(0.01);

            // This list runs parallel to the input: it gets exactly one entry per input item, with
            // null for a rejected one. For example, inputs [A, null, B] give [A, null, B], and the
            // result keeps B at index 2.
            var validPolylines = new System.Collections.Generic.List<Rhino.Geometry.Polyline?>();
            int validCount = 0;

            foreach (var ghPoly in ghPolylines)
            {
                if (ghPoly != null && ghPoly.IsValid)
                {
                    validPolylines.Add(ghPoly.Value);
                    validCount++;
                }
                else
                {
                    validPolylines.Add(null);
                }
            }

            // A single valid polyline has nothing to match against, so this path skips the helper.
            // The "no valid polylines" remark is raised only for zero, and the null placeholders
            // are still written out.
            if (validCount <= 1)
            {
                if (validCount == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No valid polylines provided.");
                }
                DA.SetDataList(0, validPolylines.Select(pl => pl == null ? null : new GH_Polyline(pl)).ToList());
                return;
            }

            // The null-forgiving operator only silences the nullable warning; entries can still be
            // null here. The helper's out value is discarded, and null results become null outputs
            // below.
            var result = SharedRhino.Src.PolylineHelpers.Compatibilize(validPolylines!, tolerance, out _);

            DA.SetDataList(0, result.Select(pl => pl == null ? null : new GH_Polyline(pl)).ToList());
        }
    }
}

/*
 * Builds a polyline from an ordered list of points and outputs it as a single curve. The points
 * are passed to the Polyline constructor as given, with no step that removes repeated consecutive
 * points, so zero-length segments remain. The component is marked obsolete and hidden.
 */
using MireVia.SharedRhino.Src;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace MireVia.PluginGrasshopper.Components.Curves
{
    [Obsolete("This component is obsolete.", false)]
    public class OBSOLETE_260429_InvalidPolyline : DiversComponent
    {
        public OBSOLETE_260429_InvalidPolyline()
            : base("InvalidPolyline",
                  "iPline",
                  "Creates a polyline from a list of 3D points, without collapsing 0 length segments.",
                  "Geometry")
        { }

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public override Guid ComponentGuid { get => new Guid("59044195-96f7-42ff-9108-6e4ca86e0e91"); }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Vertices", "V", "Ordered list of polyline vertices.", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Polyline", "Pl", "Resulting polyline.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var points = new List<Point3d>();
            if (!DA.GetDataList(0, points)) return;
            // An empty list leaves the output unset rather than producing an empty polyline.
            if (points.Count == 0) return;

            // The vertices keep their input order, and the polyline is closed only if the last
            // point repeats the first.
            var polyline = new Polyline(points);
            DA.SetData(0, polyline);
        }
    }
}

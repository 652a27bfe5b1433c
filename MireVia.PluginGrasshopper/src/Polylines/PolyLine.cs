/*
 * Builds a polyline from the input points in the order given, keeping repeated and coincident
 * points. When the Close flag is set, it appends the first point unless the polyline already
 * counts as closed. An empty or missing point list produces no output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using MireVia.PluginGrasshopper.Goos;
using Rhino.Geometry;

namespace MireVia.PluginGrasshopper.Components.Polylines
{
    public class PolyLine : DiversComponent
    {
        public PolyLine()
            : base("PolyLine", "PLine", "Creates a polyline from a list of 3D points, without collapsing 0 length segments.", "Polylines")
        {
        }

        public override Guid ComponentGuid => new Guid("C8D9E0F1-2A3B-4C5D-6E7F-8A9B0C1D2E3F");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Vertices", "V", "Ordered list of polyline vertices.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Close", "C", "If true, the polyline will be closed by appending the first point at the end (only if it is not already closed).", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new ParameterComponents.Param_Polyline(), "Polyline", "Pl", "Resulting polyline.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Point3d> pts = new List<Point3d>();
            bool close = false;

            if (!DA.GetDataList(0, pts)) return;
            if (pts.Count == 0) return;

            // The return value is ignored because the input has a registered default of false.
            DA.GetData(1, ref close);

            // The polyline gets one vertex per input point. Nothing on this path removes
            // duplicates, so zero-length segments are kept.
            Rhino.Geometry.Polyline poly = new Rhino.Geometry.Polyline(pts);

            if (close)
            {
                if (!poly.IsClosed) // Rhino automatically evaluates if the first point equals the last point
                {
                    poly.Add(poly.First);
                }
            }

            DA.SetData(0, new GH_Polyline(poly));
        }
    }
}

/*
 * Builds an interval centred on a base number, where the first input gives either half of the
 * width or the full width. SolveInstance requires Value, treats Base as 0.0 and Full Extent as
 * false when they are not supplied, and outputs base minus extent to base plus extent.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;

namespace MireVia.PluginGrasshopper.Components.Maths
{
    public class SymmetricalDomain : DiversComponent
    {
        public SymmetricalDomain() : base(
            "Symmetrical Domain",
            "SymDomain",
            "Creates a symmetrical domain centered around a specific base value.",
            "Data"
        )
        { }

        public override Guid ComponentGuid { get => new Guid("d2e1f4a5-b6c7-4d8e-9f0a-1b2c3d4e5f6a"); }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Value", "V", "The value used to define the domain extent relative to the base.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Base", "B", "The center value of the domain. Defaults to 0.0.", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddBooleanParameter("Full Extent", "F", "If true, the domain expands by the full value in both directions. If false (default), the value is treated as the total length.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddIntervalParameter("Domain", "D", "The resulting symmetrical domain.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double value = 0.0;
            double baseVal = 0.0;
            bool useFullExtent = false;

            if (!DA.GetData(0, ref value)) return;
            // The return value is ignored, so a missing base leaves baseVal at 0.0.
            DA.GetData(1, ref baseVal);
            DA.GetData(2, ref useFullExtent);

            // For value 10 and base 2, false gives extent 5 and the domain -3 to 7, while true
            // gives extent 10 and the domain -8 to 12. A negative value makes the extent negative,
            // so the interval comes out reversed: value -4 with base 0 gives 2 to -2.
            double extent = useFullExtent ? value : value * 0.5;
            Interval domain = new Interval(baseVal - extent, baseVal + extent);

            DA.SetData(0, domain);
        }
    }
}

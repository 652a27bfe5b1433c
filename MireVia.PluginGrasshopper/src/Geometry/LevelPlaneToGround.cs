using MireVia.SharedRhino.Src;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;

namespace MireVia.PluginGrasshopper.Components.Geometry
{
    /// <summary>
    /// Grasshopper component that reorients a plane so its X axis is horizontal to
    /// a ground plane while preserving the original origin and normal (Z axis).
    /// </summary>
    public class LevelPlaneToGround : DiversComponent
    {
        /// <summary>
        /// Constructor. Defines in the Grasshopper palette: component name and nickname, tooltip, category and subcategory.
        /// </summary>
        public LevelPlaneToGround()
            : base("Level Plane to Ground", "LevelPlane",
                  "Reorients a plane so its X axis is horizontal to the ground plane, while keeping the original origin and normal." +
                  "Falls back to ground X when the plane is (near) horizontal.",
                  "Geometry")
        {
        }

        /// <summary>
        /// Unique GUID for the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b7d4f831-59a2-4e10-a3c7-8e6f20d15b94");

        /// <summary>
        /// Registers input parameters for the LevelPlaneToGround component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter("Plane", "P", "Plane to level.", GH_ParamAccess.item);
            // WorldXY is set as the default before GetData, so an unwired ground keeps it.
            pManager.AddPlaneParameter("Ground", "G", "Ground plane to level plane to. Defaults to the World XY plane.", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance used to detect near-horizontal planes. If omitted, the Rhino document tolerance is used.", GH_ParamAccess.item);
            pManager[2].Optional = true;
        }

        /// <summary>
        /// Registers output parameters for the LevelPlaneToGround component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("Leveled Plane", "LP", "Plane leveled with ground and the same origin and normal as the input.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Core solve method that processes the inputs, computes the results, and sets the outputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Plane plane = Plane.Unset;
            Plane ground = Plane.WorldXY;
            double tolerance = 0.01;

            if (!DA.GetData(0, ref plane)) return;
            _ = DA.GetData(1, ref ground);
            // The tolerance decides when the plane counts as nearly horizontal; without input the
            // document tolerance is used.
            if (!DA.GetData(2, ref tolerance))
            {
                tolerance = RhinoDocHelpers.GetDocTolerance();
            }

            if (!plane.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input plane is invalid.");
                return;
            }
            // The ground is checked too, because a wired ground can be invalid even though the
            // default never is.
            if (!ground.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Ground plane is invalid.");
                return;
            }

            // Origin and normal are kept; only the in-plane axes turn so X is level with the
            // ground, falling back to ground X when the plane is almost parallel to it.
            Plane result = PlaneHelpers.LevelToGround(plane, ground, tolerance);
            DA.SetData(0, result);
        }
    }
}

using MireVia.SharedRhino.Src;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    /// <summary>
    /// Grasshopper component that splits a mesh with one or more polylines
    /// projected onto the mesh.
    /// </summary>
    public class SplitMeshWithProjectedPolylines : DiversComponent
    {
        /// <summary>
        /// Constructor. Defines in the Grasshopper palette: component name and nickname, tooltip, category and subcategory.
        /// </summary>
        public SplitMeshWithProjectedPolylines()
            : base("Split Mesh with Projected Polylines", "SplitMeshProjPl",
                  "Splits a mesh with projected polylines.",
                  "Meshes")
        {
        }

        /// <summary>
        /// Unique GUID for the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("2ab68db2-1f53-4a5f-95db-7f83fa6df7f4");

        /// <summary>
        /// Registers input parameters for the SplitMeshWithProjectedPolylines component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Input mesh.", GH_ParamAccess.item);
            pManager.AddParameter(
                new ParameterComponents.Param_Polyline(),
                "Polylines",
                "P",
                "Polylines used to split the mesh.",
                GH_ParamAccess.list);
            pManager[1].Optional = true;
            pManager.AddNumberParameter(
                "Tolerance",
                "T",
                "Split tolerance. If omitted, document absolute tolerance is used.",
                GH_ParamAccess.item);
            // Tolerance is optional as well, so the mesh is the only input the solve always
            // requires.
            pManager[2].Optional = true;
        }

        /// <summary>
        /// Registers output parameters for the SplitMeshWithProjectedPolylines component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Meshes", "M", "Split meshes by polylines.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Core solve method that processes the inputs, computes the results, and sets the outputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh? mesh = null;
            List<Goos.GH_Polyline> polylines = [];
            double tolerance = 0.01;

            if (!DA.GetData(0, ref mesh)) return;
            _ = DA.GetDataList(1, polylines);
            // When no tolerance is wired, GetData leaves the 0.01 default in place and returns
            // false, so the document tolerance replaces it; 0.01 is never actually used.
            if (!DA.GetData(2, ref tolerance))
            {
                tolerance = RhinoDocHelpers.GetDocTolerance();
            }

            if (mesh is null || !mesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input mesh.");
                return;
            }

            // A polyline needs at least two points to give a curve with a segment; null goos and
            // shorter polylines are dropped without any warning.
            List<PolylineCurve> validPolylines = [.. polylines
                .Where(p => p is not null && p.Value is not null && p.Value.Count >= 2)
                .Select(p => p.Value.ToPolylineCurve())];

            // Everything filtered out is a warning, not an error: the unsplit mesh is passed on so
            // downstream components still get data.
            if (validPolylines.Count == 0)
            {
                DA.SetDataList(0, new[] { mesh });
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid polylines supplied.");
                return;
            }

            Mesh[]? splitMeshes = mesh.SplitWithProjectedPolylines(validPolylines, tolerance);
            // When the split returns null the output holds the original mesh, so there is always
            // at least one mesh downstream.
            DA.SetDataList(0, splitMeshes ?? [mesh]);
        }
    }
}

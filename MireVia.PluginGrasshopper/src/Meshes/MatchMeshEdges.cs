/*
 * Merges near-coincident edges of a mesh on a copy of the input and outputs the cleaned copy. The
 * tolerance comes from the optional input, or else from a document helper, and the Ratchet flag
 * goes to RhinoCommon's Mesh.MatchEdges unchanged.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    public class MatchMeshEdges : DiversComponent
    {
        public MatchMeshEdges()
            : base(
                "Match Mesh Edges",
                "MatchEdges",
                "Matches and merges near-coincident edges of a mesh within a given tolerance.",
                "Meshes"
            ) { }

        public override Guid ComponentGuid => new Guid("e1f2a3b4-c5d6-4e7f-8a9b-0c1d2e3f4a5b");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Meshes", "M", "The mesh to match edges on.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Ratchet", "R", "If true, matching takes place in four passes starting at a tolerance smaller than specified, working up to the target. This matches small edges first. If false, a single pass is performed.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for edge matching. If omitted, the Rhino document tolerance is used.", GH_ParamAccess.item);
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Matched Mesh", "R", "The resulting mesh after matching edges.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            bool ratchet = false;
            double tolerance = 0.01;

            if (!DA.GetData(0, ref mesh)) return;
            DA.GetData(1, ref ratchet);

            // When Tolerance is omitted, the helper value replaces the initial 0.01, so that
            // literal never reaches MatchEdges directly.
            if (!DA.GetData(2, ref tolerance))
            {
                tolerance = RhinoDocHelpers.GetDocTolerance(0.01);
            }

            // An invalid mesh is passed through unchanged with an error, so components downstream
            // still get geometry.
            if (mesh == null || !mesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input mesh.");
                DA.SetData(0, mesh);
                return;
            }

            // MatchEdges changes the mesh it is called on, so working on the duplicate leaves the
            // caller's mesh untouched. The calls after it compact the mesh and drop unused
            // vertices and degenerate faces.
            var result = mesh.DuplicateMesh();
            result.MatchEdges(tolerance, ratchet);
            result.Compact();
            result.Vertices.CullUnused();
            result.Faces.CullDegenerateFaces();

            DA.SetData(0, result);
        }
    }
}

using SurfaceComponents.MeshComponents;
using MireVia.SharedRhino.Src;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    /// <summary>
    /// Grasshopper component that returns the UV texture coordinate at a MeshPoint,
    /// by barycentrically interpolating the texture coordinates of the face that contains it.
    /// </summary>
    public class UVFromMeshPoint : DiversComponent
    {
        /// <summary>
        /// Constructor. Defines in the Grasshopper palette: component name and nickname, tooltip, category and subcategory.
        /// </summary>
        public UVFromMeshPoint()
            : base("UV Position from Mesh Point", "MeshPointUV",
                  "Returns the UV texture coordinate at a MeshPoint.",
                  "Meshes")
        {
        }

        /// <summary>
        /// Unique GUID for the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("c2e8a417-3f6b-4d51-b9e0-7a5c31d08f62");

        /// <summary>
        /// Registers input parameters for the UVFromMeshPoint component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Meshes", "M", "Mesh with texture coordinates.", GH_ParamAccess.item);
            pManager.AddParameter(new GH_MeshPointParameter());
        }

        /// <summary>
        /// Registers output parameters for the UVFromMeshPoint component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("U", "U", "U texture coordinate.", GH_ParamAccess.item);
            pManager.AddNumberParameter("V", "V", "V texture coordinate.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Core solve method that processes the inputs, computes the results, and sets the outputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh? mesh = null;

            if (!DA.GetData(0, ref mesh)) return;

            // The mesh is checked before the point is read, so a mesh without UVs stops the solve
            // whether or not a point is wired.
            if (!MeshUVHelpers.HasTextureCoordinates(mesh!))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mesh has no texture coordinates.");
                return;
            }

            GH_MeshPoint? ghMeshPoint = null;
            if (!DA.GetData(1, ref ghMeshPoint)) return;

            if (!TryGetUV(mesh!, ghMeshPoint!, out double u, out double v))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not evaluate UV: face index is out of range.");
                return;
            }

            DA.SetData(0, u);
            DA.SetData(1, v);
        }

        // ---------- core logic (no UI) ----------

        private static bool TryGetUV(Mesh mesh, GH_MeshPoint ghMeshPoint, out double u, out double v)
        {
            // Outputs are set to zero first so the out parameters are assigned on the false path
            // too.
            u = v = 0.0;

            int faceIdx = ghMeshPoint.Index;
            // The point's face index comes from whatever mesh it was made on; it is only checked
            // against this mesh's face range, not against the geometry.
            if (faceIdx < 0 || faceIdx >= mesh.Faces.Count) return false;

            // All four weights are read; for a triangle face the fourth is passed through to the
            // interpolation unchanged.
            double bA = ghMeshPoint.get_T(0);
            double bB = ghMeshPoint.get_T(1);
            double bC = ghMeshPoint.get_T(2);
            double bD = ghMeshPoint.get_T(3);

            Point2f uv = MeshUVHelpers.InterpolateUVAtFace(mesh, faceIdx, bA, bB, bC, bD);
            u = uv.X;
            v = uv.Y;
            return true;
        }
    }
}

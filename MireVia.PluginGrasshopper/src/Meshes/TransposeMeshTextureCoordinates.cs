using Grasshopper.Kernel;
using Rhino.Geometry;
using System;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    /// <summary>
    /// Grasshopper component that transposes the texture coordinates of a mesh.
    /// </summary>
    public class TransposeMeshTextureCoordinates : DiversComponent
    {
        /// <summary>
        /// Constructor. Defines in the Grasshopper palette: component name and nickname, tooltip, category and subcategory.
        /// </summary>
        public TransposeMeshTextureCoordinates()
            : base("Transpose Mesh Texture Coordinates", "TransposeUV",
                  "Transposes a mesh's texture coordinates.",
                  "Meshes")
        {
        }

        /// <summary>
        /// Unique GUID for the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("2f74d9a1-6f4b-4ad2-9a6f-3d5f5a2c91e8");

        /// <summary>
        /// Registers input parameters for the TransposeMeshTextureCoordinates component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Input mesh.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers output parameters for the TransposeMeshTextureCoordinates component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Mesh with transposed texture coordinates.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Core solve method that processes the inputs, computes the results, and sets the outputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh? mesh = null;

            if (!DA.GetData(0, ref mesh)) return;

            if (mesh is null || !mesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input mesh.");
                return;
            }

            // The mesh is duplicated first, so even the warning path returns a copy and the input
            // is left unchanged.
            Mesh dup = mesh.DuplicateMesh();

            // A mesh without texture coordinates is a warning, not an error: the copy is still
            // output so downstream data keeps flowing.
            if (dup.TextureCoordinates is null || dup.TextureCoordinates.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mesh has no texture coordinates to transpose.");
                DA.SetData(0, dup);
                return;
            }

            // Transposing swaps U and V on each coordinate, so (0.2, 0.7) becomes (0.7, 0.2).
            dup.TextureCoordinates.TransposeTextureCoordinates();
            DA.SetData(0, dup);
        }
    }
}

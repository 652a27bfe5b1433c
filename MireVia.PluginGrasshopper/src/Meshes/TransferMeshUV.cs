using MireVia.SharedRhino.Src;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    /// <summary>
    /// Grasshopper component that transfers texture coordinates from a source mesh
    /// to a target mesh by projecting each vertex of the target onto the source and
    /// sampling the barycentrically interpolated UV at the closest point.
    /// </summary>
    public class TransferMeshUV : DiversComponent
    {
        /// <summary>
        /// Constructor. Defines in the Grasshopper palette: component name and nickname, tooltip, category and subcategory.
        /// </summary>
        public TransferMeshUV()
            : base("Transfer Mesh UV", "TransferUV",
                  "Transfer texture coordinates from one mesh to another.",
                  "Meshes")
        {
        }

        /// <summary>
        /// Unique GUID for the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b8d4f2a1-56c9-4a11-b8d2-4e9a08f5d1c2");

        /// <summary>
        /// Registers input parameters for the TransferMeshUV component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Source Mesh", "S", "Mesh to transfer UVs from. Must have valid texture coordinates.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Target Mesh", "T", "Mesh to transfer UVs to.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers output parameters for the TransferMeshUV component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Mapped Mesh", "M", "Target mesh with transferred UVs assigned.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Core solve method that processes the inputs, computes the results, and sets the outputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh? src = null;
            Mesh? tgt = null;

            if (!DA.GetData(0, ref src)) return;
            if (!DA.GetData(1, ref tgt)) return;

            // Only the source needs texture coordinates; the target's own coordinates are replaced
            // completely.
            if (!MeshUVHelpers.HasTextureCoordinates(src!))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Source Mesh has no texture coordinates to transfer.");
                return;
            }

            Mesh result = TransferTextureCoordinates(src!, tgt!);
            DA.SetData(0, result);
        }

        /// <summary>
        /// Transfers texture coordinates from <paramref name="source"/> to <paramref name="target"/>.
        /// For each vertex of the target, the closest point on the source is found and the UV sampled
        /// from the barycentrically interpolated texture coordinates of that face.
        /// </summary>
        public static Mesh TransferTextureCoordinates(Mesh source, Mesh target)
        {
            // Both meshes are duplicated so the input meshes held by Grasshopper are never changed.
            source = source.DuplicateMesh();
            Mesh mapped = target.DuplicateMesh();

            source.Normals.ComputeNormals();
            mapped.Normals.ComputeNormals();

            int tgtVerts = mapped.Vertices.Count;
            Point2f[] newCoords = new Point2f[tgtVerts];

            for (int i = 0; i < tgtVerts; i++)
            {
                Point3d pt = mapped.Vertices[i];
                // A maximum distance of double.MaxValue means every vertex is matched, however far
                // it lies from the source.
                MeshPoint? mp = source.ClosestMeshPoint(pt, double.MaxValue);

                if (mp is not null)
                {
                    // Missing weights fall back to 0, and the fourth weight counts only on quad
                    // faces, so a triangle's stored T[3] never shifts the interpolated UV.
                    double bA = mp.T.Length > 0 ? mp.T[0] : 0.0;
                    double bB = mp.T.Length > 1 ? mp.T[1] : 0.0;
                    double bC = mp.T.Length > 2 ? mp.T[2] : 0.0;
                    double bD = (source.Faces[mp.FaceIndex].IsQuad && mp.T.Length > 3) ? mp.T[3] : 0.0;

                    newCoords[i] = MeshUVHelpers.InterpolateUVAtFace(source, mp.FaceIndex, bA, bB, bC, bD);
                }
                else
                {
                    // An unmatched vertex gets Point2f.Unset, which keeps newCoords the same
                    // length as the vertex list.
                    newCoords[i] = Point2f.Unset;
                }
            }

            // The texture coordinates are cleared before the new set is written, so no older
            // values are kept.
            mapped.TextureCoordinates.Clear();
            mapped.TextureCoordinates.SetTextureCoordinates(newCoords);

            return mapped;
        }
    }
}

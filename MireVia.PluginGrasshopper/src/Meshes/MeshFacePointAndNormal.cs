/*
 * Returns the centre point and normal of one mesh face chosen by index. The index is clamped into
 * the face range with a warning. Once the mesh has a face, the centre is always output, but the
 * normal is output only when the mesh holds a face normal for that index.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    public class MeshFacePointAndNormal : DiversComponent
    {
        public MeshFacePointAndNormal()
            : base(
                "Mesh Face Point and Normal",
                "FacePtNorm",
                "Gets the center point and normal of a mesh face at a given index.",
                "Meshes"
            ) { }

        public override Guid ComponentGuid => new Guid("8d0f3f4d-8b26-4e95-a8c6-c9d8e8f7a4c2");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter(
                "Mesh",
                "M",
                "Input mesh.",
                GH_ParamAccess.item
            );

            pManager.AddIntegerParameter(
                "Face Index",
                "I",
                "Face index. Optional; defaults to 0. If above the maximum face index, it is clamped to the maximum.",
                GH_ParamAccess.item
            );

            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter(
                "Point",
                "P",
                "Center point of the selected mesh face.",
                GH_ParamAccess.item
            );

            pManager.AddVectorParameter(
                "Normal",
                "N",
                "Normal of the selected mesh face.",
                GH_ParamAccess.item
            );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            // This stays 0 when the Face Index input is omitted, which selects the first face.
            int faceIndex = 0;

            if (!DA.GetData(0, ref mesh))
                return;

            DA.GetData(1, ref faceIndex);

            if (mesh == null || !mesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input mesh.");
                return;
            }

            // A mesh with no faces has no index to clamp to, so the solve stops here before
            // maxFaceIndex would become -1.
            if (mesh.Faces.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mesh has no faces.");
                return;
            }

            // Example with 10 faces: index 15 becomes 9 and index -3 becomes 0, each with a
            // warning.
            int maxFaceIndex = mesh.Faces.Count - 1;
            if (faceIndex < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Face index is below 0; clamped to 0.");
                faceIndex = 0;
            }
            else if (faceIndex > maxFaceIndex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Face index {faceIndex} is out of range; clamped to {maxFaceIndex}.");
                faceIndex = maxFaceIndex;
            }

            // The point is set before the normal check, so it still reaches its output when
            // normals are missing.
            Point3d point = mesh.Faces.GetFaceCenter(faceIndex);
            DA.SetData(0, point);

            // FaceNormals can be empty or shorter than the face list. In that case the Normal
            // output is left unset with a warning, instead of reading past the end.
            if (mesh.FaceNormals == null || mesh.FaceNormals.Count <= faceIndex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mesh has no face normals for the selected face. Normal output was not set.");
                return;
            }

            Vector3d normal = mesh.FaceNormals[faceIndex];
            DA.SetData(1, normal);
        }
    }
}

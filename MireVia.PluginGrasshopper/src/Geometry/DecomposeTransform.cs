using Grasshopper.Kernel;
using Rhino.Geometry;
using System;

namespace MireVia.PluginGrasshopper.Components.Geometry
{
    /// <summary>
    /// Grasshopper component that decomposes a Transform into its translation
    /// vector, rotation matrix, per-axis scale vector, and yaw/pitch/roll angles.
    /// </summary>
    public class DecomposeTransform : DiversComponent
    {
        /// <summary>
        /// Constructor. Defines in the Grasshopper palette: component name and nickname, tooltip, category and subcategory.
        /// </summary>
        public DecomposeTransform()
            : base("Decompose Transform", "DecomposeXform",
                  "Decomposes a transformation into its translation, rotation (yaw/pitch/roll), per-axis scale, and rotation matrix.",
                  "Geometry")
        {
        }

        /// <summary>
        /// Unique GUID for the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d3f9b025-6a7e-4c82-b1d4-5e0c48a27f13");

        /// <summary>
        /// Registers input parameters for the DecomposeTransform component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTransformParameter("Transform", "X", "Transformation to decompose.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Registers output parameters for the DecomposeTransform component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddVectorParameter("Translation", "T", "Translation component as a vector.", GH_ParamAccess.item);
            pManager.AddTransformParameter("Rotation", "R", "Pure rotation matrix extracted from the transform.", GH_ParamAccess.item);
            pManager.AddVectorParameter("Scale", "S", "Per-axis scale factors as a vector (X, Y, Z).", GH_ParamAccess.item);
            // Angles are in radians, so a yaw of a quarter turn reads about 1.5708.
            pManager.AddNumberParameter("Yaw", "Yw", "Yaw angle (rotation around Z axis) in radians.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Pitch", "Pt", "Pitch angle (rotation around Y axis) in radians.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Roll", "Rl", "Roll angle (rotation around X axis) in radians.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Core solve method that processes the inputs, computes the results, and sets the outputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Transform xform = Transform.Unset;
            if (!DA.GetData(0, ref xform)) return;

            if (!xform.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input transform is invalid.");
                return;
            }

            // DecomposeAffine fails on non-affine input such as perspective matrices; nothing is
            // output in that case.
            if (!xform.DecomposeAffine(out Vector3d translation, out Transform R, out Transform S, out Vector3d scaleVector))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Transform could not be decomposed. It may not be affine.");
                return;
            }

            // The angles are read from R alone, so scale and translation do not affect yaw, pitch
            // or roll.
            R.GetYawPitchRoll(out double yaw, out double pitch, out double roll);

            DA.SetData(0, translation);
            DA.SetData(1, R);
            // Scale is output as the per-axis vector; the S transform is not output.
            DA.SetData(2, scaleVector);
            DA.SetData(3, yaw);
            DA.SetData(4, pitch);
            DA.SetData(5, roll);
        }
    }
}

/*
 * Applies an optional transform to a single geometry item and passes the input through when there
 * is nothing to apply. SolveInstance reads the geometry first, then the transform. It stops with a
 * warning when the geometry is null, or when the transform is absent, invalid, unset or identity.
 * Otherwise it copies the input, using Duplicate for geometry groups and DuplicateGeometry for
 * other goo. It then transforms that copy, so the incoming item is not changed.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;

namespace MireVia.PluginGrasshopper.Components.Geometry
{
    public class TransformGeometry : DiversComponent
    {
        public TransformGeometry() : base(
            "Transform Geometry",
            "TransformGeo",
            "Applies a transformation to geometry, even if it is invalid geometry.",
            "Geometry"
        )
        { }

        public override Guid ComponentGuid { get => new Guid("e9b5c3d4-1a2f-4e6b-8c7d-9a0b1c2d3e4f"); }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Geometry to transform. It can be also invalid geometry.", GH_ParamAccess.item);
            pManager.AddTransformParameter("Transform", "X", "Transformation to apply. If omitted, the original geometry is returned.", GH_ParamAccess.item);
            pManager[1].Optional = true; // Make transformation optional
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Transformed", "G", "The transformed geometry.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_GeometricGoo geomGoo = null;
            Transform xform = Transform.Unset;

            // A missing geometry input ends the iteration before the transform is even read.
            if (!DA.GetData(0, ref geomGoo)) return;
            bool hasXform = DA.GetData(1, ref xform);

            if (geomGoo == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input geometry is null.");
                DA.SetData(0, null);
                return;
            }

            // Each of these cases returns the original goo object itself, not a copy.
            if (!hasXform || !xform.IsValid || xform == Transform.Unset || xform == Transform.Identity)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Transformation is missing, unset, or performs no changes. The original geometry is returned.");
                DA.SetData(0, geomGoo);
                return;
            }

            IGH_GeometricGoo? duplicateGoo = null;

            // Groups are copied with Duplicate and cast back to IGH_GeometricGoo; if the cast
            // yields null, duplicateGoo stays null.
            if (geomGoo is GH_GeometryGroup group)
            {
                 duplicateGoo = group.Duplicate() as IGH_GeometricGoo;
            }
            else
            {
                duplicateGoo = geomGoo.DuplicateGeometry();
            }

            // When no duplicate was produced, the output is not written for this iteration.
            if (duplicateGoo != null)
            {
                // The group case calls the group's own Transform, and its return value replaces
                // the duplicate before it is output.
                if (duplicateGoo is GH_GeometryGroup gg)
                {
                    duplicateGoo = gg.Transform(xform);
                }
                else
                {
                    duplicateGoo = duplicateGoo.Transform(xform);
                }
                DA.SetData(0, duplicateGoo);
            }
        }
    }
}

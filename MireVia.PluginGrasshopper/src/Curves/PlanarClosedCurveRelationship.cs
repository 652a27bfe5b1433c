/*
 * Classifies how two closed planar curves relate to each other using RhinoCommon's
 * Curve.PlanarClosedCurveRelationship, and outputs the resulting RegionContainment value as an
 * integer. The plane comes from the input if one is given and valid. Otherwise it is taken from
 * Curve A, then from Curve B, and WorldXY is the last fallback. The tolerance comes from the
 * input, or else from the document helper.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Curves
{
    public class PlanarClosedCurveRelationship : DiversComponent
    {
        public PlanarClosedCurveRelationship()
            : base(
                "Planar Closed Curve Relationship",
                "CrvRel",
                "Computes the planar closed-curve relationship between two curves.",
                "Curves"
            )
        { }

        public override Guid ComponentGuid { get => new Guid("4e328e56-5b6b-4f8e-bd73-6f3fd8dcbb2e"); }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter(
                "Curve A",
                "A",
                "First closed planar curve.",
                GH_ParamAccess.item
            );

            pManager.AddCurveParameter(
                "Curve B",
                "B",
                "Second closed planar curve.",
                GH_ParamAccess.item
            );

            pManager.AddPlaneParameter(
                "Plane",
                "P",
                "Optional relationship plane. If omitted, it is inferred from Curve A, then Curve B.",
                GH_ParamAccess.item
            );

            pManager.AddNumberParameter(
                "Tolerance",
                "T",
                "Tolerance. If omitted, document absolute tolerance is used.",
                GH_ParamAccess.item
            );

            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddIntegerParameter(
                "Relationship",
                "R",
                "0 = Disjoint, 1 = Mutual Intersection, 2 = A Inside B, 3 = B Inside A.",
                GH_ParamAccess.item
            );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve? curveA = null;
            Curve? curveB = null;
            Plane plane = Plane.Unset;
            double tolerance = RhinoDocHelpers.GetDocTolerance(0.01);

            if (!DA.GetData(0, ref curveA))
                return;

            if (!DA.GetData(1, ref curveB))
                return;

            // hasPlane records whether a plane was supplied, so that the inference below runs only
            // when none arrived or the supplied one is invalid.
            bool hasPlane = DA.GetData(2, ref plane);

            if (!DA.GetData(3, ref tolerance))
                tolerance = RhinoDocHelpers.GetDocTolerance(0.01);

            if (curveA is null || !curveA.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Curve A.");
                return;
            }

            if (curveB is null || !curveB.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Curve B.");
                return;
            }

            // An open curve only raises a warning, and the relationship is still computed from it.
            if (!curveA.IsClosed)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Curve A is not closed.");

            if (!curveB.IsClosed)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Curve B is not closed.");

            if (!hasPlane || !plane.IsValid)
            {
                // The && short-circuits, so Curve B's plane is tried only when Curve A has none.
                // Each TryGetPlane call writes its result into plane.
                if (!curveA.TryGetPlane(out plane) &&
                    !curveB.TryGetPlane(out plane))
                {
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Warning,
                        "Could not infer plane from curves. Using WorldXY."
                    );

                    plane = Plane.WorldXY;
                }
            }

            // The result depends on the chosen plane and on the tolerance, which decides when
            // nearly touching curves count as intersecting.
            RegionContainment relationship =
                Curve.PlanarClosedCurveRelationship(
                    curveA,
                    curveB,
                    plane,
                    tolerance
                );

            // The enum is cast to its integer value, which matches the numbering given in the
            // Relationship output description.
            DA.SetData(0, (int)relationship);
        }
    }
}

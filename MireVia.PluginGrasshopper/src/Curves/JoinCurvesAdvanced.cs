/*
 * Joins a list of curves with Rhino's Curve.JoinCurves and reports which joined curve each input
 * slot ended up in. Null entries are filtered out first, while a parallel list records each kept
 * curve's original position. JoinCurves then works on the compacted list, and its per-curve index
 * array is translated back through that list into an array as long as the original input, with -1
 * left at null slots. Tolerance falls back to RhinoDocHelpers.GetDocTolerance when unwired, and
 * the two boolean options go to JoinCurves unchanged.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Curves
{
    public class JoinCurvesAdvanced : DiversComponent
    {
        public JoinCurvesAdvanced()
            : base(
                componentName: "Join Curves Advanced",
                nickname: "JoinCrvsAdv",
                description: "Joins a set of curves into as few segments as possible using custom tolerances and advanced joining options.",
                category: "Curves"
            )
        {
        }

        public override Guid ComponentGuid => new Guid("7b8a9c0d-1e2f-4b5c-6d7e-8f9a0b1c2d3e");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "The input curves to join.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Tolerance", "T", "The join tolerance. If omitted, document absolute tolerance is used.", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddBooleanParameter("Preserve Orientation", "PO", "If true, the direction of the input curves will not be changed during joining. This means, if the curve ends meet but they have a different direction, they will not be joined.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Simple Join", "SJ", "If true, curves are joined exactly at their current start/end points. If false (default), the seam of closed curves may be adjusted to optimize the join.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Joined Curves", "JC", "The resulting joined curves.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Indices", "I", "The index of the resulting curve in the JC output for each original input curve. Mapping is 1-to-1 with the original input list.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputCurves = new List<Curve>();
            double tolerance = 0.01;
            bool preserveOrientation = false;
            bool simpleJoin = false;

            if (!DA.GetDataList(0, inputCurves)) return;

            if (!DA.GetData(1, ref tolerance)) 
            {
                tolerance = RhinoDocHelpers.GetDocTolerance(0.01);
            }

            // Both boolean inputs are registered with a default of false. A failed GetData here
            // therefore leaves the local false values in place, and no early return is needed.
            DA.GetData(2, ref preserveOrientation);
            DA.GetData(3, ref simpleJoin);

            // Prepare the list of valid curves and a mapping of original indices
            var validCurves = new List<Curve>();
            // validToOrigIndex[k] is the original input index of validCurves[k]. For example,
            // inputs [A, null, B] give validCurves [A, B] and validToOrigIndex [0, 2].
            var validToOrigIndex = new List<int>();

            for (int i = 0; i < inputCurves.Count; i++)
            {
                // Only null entries are dropped here; non-null curves are passed to JoinCurves
                // whether or not they are valid.
                if (inputCurves[i] != null)
                {
                    validCurves.Add(inputCurves[i]);
                    validToOrigIndex.Add(i);
                }
            }

            if (validCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid curves provided.");
                return;
            }

            // joinedIndices[i] is the index of the joined curve that holds validCurves[i].
            var joinedCurves = Curve.JoinCurves(validCurves, tolerance, preserveOrientation, simpleJoin, out int[] joinedIndices);

            // Map joined indices back to original inputCurves
            var finalIndices = new int[inputCurves.Count];
            for (int i = 0; i < inputCurves.Count; i++)
            {
                // -1 marks an input slot with no joined curve. That covers null inputs, or every
                // slot if JoinCurves returns no index array.
                finalIndices[i] = -1;
            }

            if (joinedIndices != null)
            {
                for (int i = 0; i < joinedIndices.Length; i++)
                {
                    // Position i in joinedIndices lines up with validCurves[i], so the map
                    // converts it to the original slot. Continuing the example, joinedIndices [0,
                    // 0] yields finalIndices [0, -1, 0].
                    int origIndex = validToOrigIndex[i];
                    finalIndices[origIndex] = joinedIndices[i];
                }
            }

            DA.SetDataList(0, joinedCurves);
            DA.SetDataList(1, finalIndices);
        }
    }
}

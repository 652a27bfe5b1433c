/*
 * Merges two JSON objects into one, with B's properties overriding A's. SolveInstance reads both
 * inputs and an array-mode integer, turns each input into a JObject through TryValidateParseJSON,
 * and merges a copy of A with B under Newtonsoft.Json merge settings. When only one input
 * converts, the other raw input is passed through unchanged instead. When both inputs are missing,
 * the output is set to null with a warning.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MireVia.Shared.Src;
using System;

namespace MireVia.PluginGrasshopper.Components.Data
{
    public class MergeJSONs : DiversComponent
    {
        public MergeJSONs()
            : base(
                "MergeJSONs",
                "MergeJSONs",
                "Merge two JSON objects using Newtonsoft.Json.",
                "Data"
            )
        {
        }

        public override Guid ComponentGuid => new Guid("268deec7-bcf4-4a92-8c1d-e5c852d38175");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("JSON A", "A", "First JSON object (base).", GH_ParamAccess.item);
            pManager[0].Optional = true;
            pManager.AddGenericParameter("JSON B", "B", "Second JSON object (merged into A; its properties override A).", GH_ParamAccess.item);
            pManager[1].Optional = true;
            // The default of 2 is what applies when nothing is wired, and it selects Replace in
            // the 0 to 3 mapping checked further down.
            pManager.AddIntegerParameter(
                "Merge Array Handling",
                "MAH",
                "Array merge mode (Newtonsoft.Json.MergeArrayHandling): 0 = Concat, 1 = Union, 2 = Replace, 3 = Merge. Defaults to 2 (Replace).",
                GH_ParamAccess.item,
                2);
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Merged JSON", "J", "Merged JSON string. If one input is invalid or empty, the other is returned.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object aObj = null;
            object bObj = null;
            int mergeArrayHandlingInt = 2; // default Replace

            DA.GetData(0, ref aObj);
            DA.GetData(1, ref bObj);
            DA.GetData(2, ref mergeArrayHandlingInt);

            if (aObj == null && bObj == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Both JSON inputs are empty or null. Output will be null.");
                DA.SetData(0, null);
                return;
            }

            // Validate inputs
            if (!TryValidateParseJSON(aObj, out var aJson))
            {
                // A is checked first, so a null or unconvertible A returns the raw B input, and
                // this also happens when both fail to convert; the output can therefore be an
                // unconverted object rather than a merged JObject.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "JSON A is not a valid JSON object. Returning JSON B unchanged.");
                DA.SetData(0, bObj);
                return;
            }
            if (!TryValidateParseJSON(bObj, out var bJson))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "JSON B is not a valid JSON object. Returning JSON A unchanged.");
                DA.SetData(0, aObj);
                return;
            }

            // Validate merge array handling
            if (mergeArrayHandlingInt < 0 || mergeArrayHandlingInt > 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Merge Array Handling (MAH) is out of range. Using 2 (Replace).");
                mergeArrayHandlingInt = 2;
            }

            // The integer maps directly onto MergeArrayHandling. For example, with A {"x":[1,2]}
            // and B {"x":[3]}, Replace gives [3], Concat gives [1,2,3] and Merge, which combines
            // by index, gives [3,2]. An explicit null in B overwrites A's value, and property
            // names are matched ignoring case, so B's "Name" counts as the same property as A's
            // "name".
            var settings = new JsonMergeSettings
            {
                MergeArrayHandling = (MergeArrayHandling)mergeArrayHandlingInt,
                MergeNullValueHandling = MergeNullValueHandling.Merge,
                PropertyNameComparison = StringComparison.InvariantCultureIgnoreCase
            };

            // Merge 
            var mergedJson = new JObject(aJson);
            // Merging into a new JObject built from aJson leaves the parsed A untouched, because
            // the JObject copy constructor copies its contents.
            mergedJson.Merge(bJson, settings);

            // Output
            DA.SetData(0, mergedJson);
        }

        /// <summary>
        /// Returns false for null and for goo that cannot become a JObject by any of three routes,
        /// tried in order: a direct goo cast, converting a wrapped .NET object with
        /// JObject.FromObject, then parsing the goo's text. Any exception from the last two is
        /// caught and reported as false, such as text holding a JSON array or a value that doesn't
        /// serialize to an object.
        /// </summary>
        private static bool TryValidateParseJSON(object obj, out JObject json)
        {
            json = null;
            if (obj == null)
            {
                return false;
            }

            if (obj is IGH_Goo goo)
            {
                if (!goo.CastTo(out json))
                {
                    try
                    {
                        if(goo.CastTo(out GH_ObjectWrapper wrapper))
                        {
                            var val = wrapper?.Value;
                            // Wrapped .NET objects are converted into a JSON object here
                            json = JObject.FromObject(val);
                        }
                        else
                        {
                            // Fallback: Attempt parsing string repr, as a pure JSON object string
                            json = JObject.Parse(obj.ToString());
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            else if (obj is JObject js)
            {
                // A JObject passed in directly is used as it is, and the merge in SolveInstance
                // works on a copy of it.
                json = js;
            }
            return true;
        }
    }
}

/*
 * Turns any JSON value into its most compact text. SolveInstance converts the input to a JToken
 * with TryParseJson and reserializes it with Formatting.None, so { "a" : [1, 2] } becomes
 * {"a":[1,2]}. Whitespace inside string values is kept, because only the formatting between tokens
 * is dropped. Input that cannot be read as JSON gives an error and no output.
 */
using System;
using MireVia.Shared.Src;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MireVia.PluginGrasshopper.Components.Data
{
    public class MinifyJson : DiversComponent
    {
        public MinifyJson()
            : base(
                "Minify JSON",
                "MinifyJSON",
                "Minifies a JSON value by removing all whitespace and formatting.",
                "Data")
        {
        }

        public override Guid ComponentGuid => new Guid("a3c7e152-9d4b-4f18-b2e6-8f5d01c43a97");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "JSON", "J",
                "JSON object or string to minify.",
                GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(
                "Minified JSON", "M",
                "Minified JSON string with all whitespace removed.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            object objInput = null;
            if (!DA.GetData(0, ref objInput))
                return;

            if (!TryParseJson(objInput, out JToken token))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input is not a valid JSON value.");
                return;
            }

            DA.SetData(0, JsonConvert.SerializeObject(token, Formatting.None));
        }

        /// <summary>
        /// This accepts any JToken, not only objects, so arrays, numbers and quoted strings in JSON
        /// form also minify. Conversion goes from most direct to most general: an existing JToken,
        /// a goo cast, a wrapped .NET object through JToken.FromObject, then parsing text.
        /// </summary>
        private static bool TryParseJson(object obj, out JToken token)
        {
            token = null;
            if (obj == null)
            {
                return false;
            }

            if (obj is JToken tok)
            {
                token = tok;
                return true;
            }

            if (obj is IGH_Goo goo)
            {
                // Preferred: direct cast of the goo to a JToken
                if (goo.CastTo(out token))
                {
                    return true;
                }
                // Only a wrapper that holds a value is converted here, and if FromObject throws,
                // the goo's text is still parsed below.
                if (obj is GH_ObjectWrapper wrapper && wrapper.Value != null)
                {
                    try
                    {
                        token = JToken.FromObject(wrapper.Value);
                        return true;
                    }
                    catch (Exception) { /* Fall through to string parse */ }
                }

                // Fallback: parse the goo's string representation as JSON
                try
                {
                    token = JToken.Parse(goo.ToString());
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            // Fallback for raw string inputs (object-param wire-ins)
            try
            {
                // Text such as 42 or true parses to a primitive token, while unquoted prose such
                // as hello throws, so the method returns false.
                token = JToken.Parse(obj.ToString());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

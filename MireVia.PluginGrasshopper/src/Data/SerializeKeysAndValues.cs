/*
 * Builds a JSON object by pairing keys and values by index, with Json.NET converting each value.
 * Grasshopper wrappers are unwrapped first. Values that fail to convert become JSON null, and
 * blank keys are skipped. If the list lengths differ, an empty object is output along with an
 * error.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;

namespace MireVia.PluginGrasshopper.Components.Data;

public class SerializeKeysAndValues : DiversComponent
{
  public SerializeKeysAndValues() : base(
    "Serialize Keys and Values", "SerializeKV",
    "Creates a JSON object from a list of keys and a list of values.",
    "Data") { }

  public override Guid ComponentGuid => new("ab66a4f4-9a6a-4da1-926b-febcc72f5f3a");

  public override bool IsPreviewCapable => false;

  protected override void RegisterInputParams(GH_InputParamManager pManager)
  {
    pManager.AddTextParameter("Keys", "K", "List of keys for the JSON object.", GH_ParamAccess.list);
    pManager.AddGenericParameter("Values", "V", "List of values corresponding to the keys.", GH_ParamAccess.list);
  }

  protected override void RegisterOutputParams(GH_OutputParamManager pManager) =>
    pManager.AddGenericParameter("JSON", "J", "The resulting JSON object.", GH_ParamAccess.item);

  protected override void SolveInstance(IGH_DataAccess DA)
  {
    List<string> keys = [];
    List<object> values = [];
    // If either input supplies no list, the solve ends with no output at all.
    if (!DA.GetDataList(0, keys))
    {
return;
}
    if (!DA.GetDataList(1, values))
    {
return;
}

    JObject jsonObject = [];

    if ((keys == null) || (values == null) || keys.Count != values.Count)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Keys and values lists must not be null and must be of the same length.");
      // An empty object is still output so downstream components receive a value alongside the
      // error.
      DA.SetData(0, jsonObject);
      return;
    }

    for (int i = 0; i < keys.Count; i++)
    {
      string key = keys[i];
      // A blank key raises an error for that index, but the remaining pairs are still written.
      if (string.IsNullOrWhiteSpace(key))
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Key at index {i} must not be null/empty.");
        continue;
      }

      object? value = values[i];
      if (value is IGH_Goo goo)
      {
        // Unwrapping hands Json.NET the underlying value instead of the Grasshopper wrapper
        // object.
        value = goo.ScriptVariable();
      }

      try
      {
        // Assigning through the indexer replaces existing entries, so with duplicate keys the last
        // value wins. For example, keys ["a", "a"] keep only the second value.
        jsonObject[key] = (value != null) ? JToken.FromObject(value) : JValue.CreateNull();
      }
      catch (Exception ex)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Could not serialize value for key '{key}': {ex.Message}");
        // Null keeps the key present in the output even when its value could not be converted.
        jsonObject[key] = JValue.CreateNull();
      }
    }

    DA.SetData(0, jsonObject);
  }
}

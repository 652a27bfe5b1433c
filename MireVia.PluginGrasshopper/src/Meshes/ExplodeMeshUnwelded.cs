/*
 * Splits one mesh into separate meshes along its unwelded edges and outputs them as a list. An
 * optional face limit skips the split for large meshes, and every failure path still writes an
 * output, either empty or the original mesh.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace MireVia.PluginGrasshopper.Components.Meshes;

public class ExplodeMeshUnwelded : DiversComponent
{
    public ExplodeMeshUnwelded() : base("Explode Mesh at Unwelded Edges", "ExplodeUnwelded", "Explodes a mesh into smaller sub-meshes wherever there are unwelded (creased) edges.", "Meshes") { }

    public override Guid ComponentGuid => new("B517B9B7-F46D-4155-9838-B7905BD3DB06");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddMeshParameter("Meshes", "M", "Mesh to explode.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Max Faces", "MF", "Optional safety limit: If the mesh has more faces than this number, it will NOT be exploded to prevent performance freezes.", GH_ParamAccess.item);
        pManager[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddMeshParameter("Exploded Meshes", "E", "The resulting separated sub-meshes.", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        Mesh? inputMesh = null;
        // The limit stays 0 when omitted, and only a value above 0 enables the face-count check.
        var maxFaces = 0;

        // With no input mesh the solve returns without setting any output.
        if (!DA.GetData(0, ref inputMesh)) return;
        DA.GetData(1, ref maxFaces);

        if (inputMesh is null || !inputMesh.IsValid)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input mesh.");
            // An empty list is written so downstream components receive no stale data.
            DA.SetDataList(0, Array.Empty<Mesh>());
            return;
        }

        // Soft protection check against massive component freezes
        if (maxFaces > 0 && inputMesh.Faces.Count > maxFaces)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Mesh face count ({inputMesh.Faces.Count}) exceeds the Max Faces limit ({maxFaces}). The mesh was not exploded.");
            // An oversized mesh is passed through whole, wrapped as a one-item list.
            DA.SetDataList(0, new[] { inputMesh });
            return;
        }

        // Call the native API splitting method
        var exploded = inputMesh.ExplodeAtUnweldedEdges();

        // If nothing was returned, output the original mesh.
        if (exploded is null || exploded.Length == 0)
        {
            // A null or empty split result falls back to the original mesh, so the output always
            // contains at least one mesh on this path.
            exploded = new[] { inputMesh };
        }

        DA.SetDataList(0, exploded);
    }
}

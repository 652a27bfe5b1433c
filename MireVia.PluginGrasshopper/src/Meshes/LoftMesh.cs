/*
 * Builds a quad mesh that lofts through an ordered list of polylines and can add texture
 * coordinates to it. SolveInstance reads and checks the polylines, gives them a shared vertex
 * count through PolylineHelpers.Compatibilize, reads the UV settings and passes everything to
 * CreateLoftMesh. CreateLoftMesh adds one row of vertices per polyline, so vertex j of row i sits
 * at index i * n + j, and joins neighbouring rows with quads. U runs along each polyline, and V
 * runs across the rows, following each vertex column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using MireVia.PluginGrasshopper.Goos;
using MireVia.PluginGrasshopper.ParameterComponents;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    public class LoftMesh : DiversComponent
    {
        public LoftMesh()
            : base(
                "Loft Mesh",
                "LoftMesh",
                "Create a lofted mesh through a set of polylines with independent U/V sizing and isometric mapping options.",
                "Meshes"
            ) { }

        public override Guid ComponentGuid => new Guid("8EF25C7B-969B-4F92-AB67-F8F468FB2C20");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_Polyline(),
                "Polylines",
                "P",
                "A set of polylines used to create a mesh loft. They must all have the same vertex count.",
                GH_ParamAccess.list
            );
            pManager.AddBooleanParameter(
                "Compute UV",
                "UV",
                "Compute texture coordinates and store them in the resulting mesh.",
                GH_ParamAccess.item,
                false
            );
            pManager.AddNumberParameter(
                "U Size",
                "US",
                "Size of the U texture coordinate along the polylines. If ommited, it stretches over the entire length (0 to 1 domain).",
                GH_ParamAccess.item
            );
            pManager.AddNumberParameter(
                "V Size",
                "VS",
                "Size of the V texture coordinate across the polylines. If ommited, it stretches over the entire width (0 to 1 domain).",
                GH_ParamAccess.item
            );
            pManager.AddBooleanParameter(
                "Isometric UV",
                "I",
                "If true, texture sizes represent exact physical distances, preserving aspect ratios globally. If false, textures stretch locally to fit each individual curve's length.",
                GH_ParamAccess.item,
                false
            );
            pManager.AddNumberParameter(
                "Tolerance",
                "T",
                "Tolerance used when compatibilizing polylines that do not share the same vertex count. If omitted, the document tolerance is used.",
                GH_ParamAccess.item
            );
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter(
                "Meshes",
                "M",
                "The resulting lofted mesh.",
                GH_ParamAccess.item
            );
            pManager.AddParameter(
                new Param_Polyline(),
                "Compatibilized Polylines",
                "CP",
                "The polylines after compatibilization (all sharing the same vertex count). Useful for inspection or further processing.",
                GH_ParamAccess.list
            );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var polylinesGH = new List<GH_Polyline>();
            if (!DA.GetDataList(0, polylinesGH) || polylinesGH.Count == 0)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "Please provide valid polylines."
                );
                return;
            }

            var polylines = new List<Polyline>();
            foreach (var pl in polylinesGH)
            {
                // One null or invalid polyline stops the whole solve rather than being skipped, so
                // the loft never runs on only part of the rows.
                if (pl == null || !pl.IsValid)
                {
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Error,
                        "One or more input polylines are null or empty."
                    );
                    return;
                }
                polylines.Add(pl.Value);
            }

            // This value is only a starting point. A supplied Tolerance input overwrites it, and
            // an omitted input leaves it as it is.
            double tolerance = RhinoDocHelpers.GetDocTolerance(0.01);
            DA.GetData(5, ref tolerance);

            // The compatibilized list, not the raw input, feeds both the mesh and the second
            // output, so both describe the same rows.
            var compatibilized = PolylineHelpers.Compatibilize(polylines, tolerance, out bool compatible);
            if (!compatible)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Remark,
                    "Input polylines had different vertex counts and were automatically compatibilized."
                );
            }

            // An omitted U Size or V Size input leaves its value at 0. CreateLoftMesh treats that
            // like an explicit 0 and stretches the coordinate over the full length.
            bool computeUV = false;
            double uSize = 0;
            double vSize = 0;
            bool isometric = false;

            DA.GetData(1, ref computeUV);
            DA.GetData(2, ref uSize);
            DA.GetData(3, ref vSize);
            DA.GetData(4, ref isometric);

            var result = CreateLoftMesh(compatibilized, computeUV, uSize, vSize, isometric);

            DA.SetData(0, result);
            DA.SetDataList(1, compatibilized.Select(pl => new GH_Polyline(pl)).ToList());
        }

        /// <summary>
        /// Every row is indexed with j from 0 to n - 1, where n is the first polyline's vertex
        /// count, so each polyline needs at least n vertices. With a single polyline, the vertices
        /// are added but no face is built.
        /// </summary>
        private Mesh CreateLoftMesh(List<Polyline> polylines, bool computeUV, double uSize, double vSize, bool isometric)
        {
            var mesh = new Mesh();
            if (polylines == null || polylines.Count == 0)
            {
                return mesh;
            }

            int n = polylines[0].Count;

            // pathLengths[j] is the distance that vertex column j travels across all rows, summed
            // segment by segment. It is the full V extent of that column.
            var pathLengths = new List<double>(n);
            double totalLength = 0;
            for (int j = 0; j < n; j++)
            {
                double len = 0;
                for (int i = 1; i < polylines.Count; i++)
                {
                    len += (polylines[i][j] - polylines[i - 1][j]).Length;
                }
                pathLengths.Add(len);
                totalLength += len;
            }

            // Near-zero values are left out so that collapsed columns or polylines don't pull the
            // averages down. With no usable column, averageWidth falls back to 1.0.
            double averageWidth = pathLengths.Where(x => x > 1e-9).DefaultIfEmpty(1.0).Average();
            double averageLength = polylines.Where(p => p.Length > 1e-9).DefaultIfEmpty(new Polyline()).Average(p => p.Length);

            bool uSizeUnset = Math.Abs(uSize) <= 1e-9;
            bool vSizeUnset = Math.Abs(vSize) <= 1e-9;

            for (int i = 0; i < polylines.Count; i++)
            {
                var uVals = new List<double>(n);
                double currentU;
                // Example with segment lengths 2 and 3, so a length of 5. Unset gives U values 0,
                // 0.4, 1. Isometric with U Size 2 gives 0, 1, 2.5. Non-isometric with U Size 2 and
                // an average length of 10 gives currentU = 5 * 0.2 = 1, so the U values are 0, 2,
                // 5.
                if (uSizeUnset)
                {
                    currentU = Math.Max(polylines[i].Length, 1e-9);
                }
                else if (isometric)
                {
                    currentU = uSize;
                }
                else
                {
                    currentU = Math.Max(polylines[i].Length * (uSize / averageLength), 1e-9);
                }

                double runningU = 0;
                uVals.Add(0);
                for (int j = 1; j < n; j++)
                {
                    runningU += (polylines[i][j] - polylines[i][j - 1]).Length;
                    uVals.Add(runningU / currentU);
                }

                // The offsets follow from adding n vertices per row in order. prevRowOffset is
                // negative for row 0, but it is only used when i > 0.
                int prevRowOffset = (i - 1) * n;
                int currRowOffset = i * n;

                for (int j = 0; j < n; j++)
                {
                    // V is the distance from row 0 to row i along column j. It is summed again
                    // from row 0 for every vertex.
                    double runningV = 0;
                    for (int p = 1; p <= i; p++)
                    {
                        runningV += (polylines[p][j] - polylines[p - 1][j]).Length;
                    }

                    double currentV;
                    // These are the same three cases as for U, but per column. Unset maps the
                    // column's full path to 0..1, isometric divides by V Size directly, and
                    // otherwise V Size is scaled by the column's path over the average column
                    // path.
                    if (vSizeUnset)
                    {
                        currentV = Math.Max(pathLengths[j], 1e-9);
                    }
                    else if (isometric)
                    {
                        currentV = vSize;
                    }
                    else
                    {
                        currentV = Math.Max(pathLengths[j] * (vSize / averageWidth), 1e-9);
                    }

                    double finalU = uVals[j];
                    double finalV = runningV / currentV;

                    mesh.Vertices.Add(polylines[i][j]);
                    // Texture coordinates are added in the same order as the vertices, so index k
                    // in each list belongs to the same vertex.
                    if (computeUV)
                    {
                        mesh.TextureCoordinates.Add(finalU, finalV);
                    }

                    if (i > 0 && j > 0)
                    {
                        // Example with n = 4, i = 1 and j = 1: face 4, 5, 1, 0 joins the first
                        // segment of row 1 to the first segment of row 0.
                        mesh.Faces.AddFace(currRowOffset + j - 1, currRowOffset + j, prevRowOffset + j, prevRowOffset + j - 1);
                    }
                }
            }

            // Clean-up runs once all rows exist. Unused vertices are culled, then degenerate faces
            // are removed, such as where neighbouring polylines touch, and normals are rebuilt for
            // the faces that remain.
            mesh.Vertices.UseDoublePrecisionVertices = false;
            mesh.Vertices.CullUnused();
            mesh.Faces.CullDegenerateFaces();
            mesh.RebuildNormals();
            return mesh;
        }
    }
}

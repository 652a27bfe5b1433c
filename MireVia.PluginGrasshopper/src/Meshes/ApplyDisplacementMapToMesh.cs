/*
 * Pushes each vertex of a copied mesh along its unit normal by an amount read from one bitmap
 * channel at that vertex's UV coordinate. SolveInstance reads and checks the eight inputs,
 * returning the mesh unchanged on a bad bitmap, missing UVs or negligible scale, and otherwise
 * calls DisplaceMeshByImage. That method runs in a fixed order: it flags naked-edge vertices,
 * snapshots the original positions, and has CalculateDisplacements fill per-vertex arrays of
 * distance, normal, a move flag and the sampled colour. One of the two apply methods then writes
 * new positions from those shared arrays and the snapshot. The clustered path gives vertices
 * chained within tolerance one common offset so that seams do not split.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    /// <summary>
    /// Displaces mesh vertices along their normal vectors based on a bitmap's 
    /// channel values sampled at each vertex's UV coordinate.
    /// </summary>
    public class ApplyDisplacementMapToMesh : DiversComponent
    {
        public ApplyDisplacementMapToMesh()
            : base("Apply Displacement Map to Mesh", "DisplaceMesh",
                  "Displaces mesh vertices along their normals based on image channels and UV coordinates.",
                  "Meshes")
        { }

        /// <summary>
        /// Grasshopper identifies the component by this GUID, so it must stay constant for saved
        /// definitions to find it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("c3e5a1b2-9d8f-4c7a-b6e1-2f3d4c5e6a7b");

        /// <summary>
        /// SolveInstance reads inputs by index, so the order of these eight registrations must
        /// match the GetData indices 0 to 7, and each Optional flag is set by index right after its
        /// parameter is added.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Meshes", "M", "Base mesh to displace. Must have valid texture coordinates.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Bitmap", "B", "Bitmap to use for displacement.", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddNumberParameter("Scale", "S", "Total displacement scale. If omitted, 1.0 is used.", GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager.AddNumberParameter("Baseline Value", "BL", "The sampled channel value (0.0 to 1.0) that results in zero displacement. E.g., 0.5 means middle values don't move. If omitted, 0.5 is used.", GH_ParamAccess.item);
            pManager[3].Optional = true;
            pManager.AddIntegerParameter("Channel", "Ch", "Channel to evaluate: 0=Luminance, 1=Red, 2=Green, 3=Blue, 4=Alpha. If omitted, luminance is used.", GH_ParamAccess.item);
            pManager[4].Optional = true;
            // These two booleans carry defaults, so they need no Optional flag.
            pManager.AddBooleanParameter("Preserve Naked Edges", "PNE", "If true, naked edges vertices will not be moved.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Lock Coincident", "LC", "If true, vertices within tolerance will move together to prevent tearing.", GH_ParamAccess.item, true);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance. If omitted, the Rhino document tolerance is used.", GH_ParamAccess.item);
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The vector and colour lists are indexed by vertex, so entry i of each belongs to
            // vertex i of the output mesh.
            pManager.AddMeshParameter("Displaced Mesh", "DM", "The resulting displaced mesh.", GH_ParamAccess.item);
            pManager.AddVectorParameter("Displacement Vectors", "V", "The actual translation vector applied to each vertex.", GH_ParamAccess.list);
            pManager.AddColourParameter("Sampled Colors", "C", "The color sampled from the image for each vertex.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // 1. PARAMETERS
            Mesh inputMesh = null;
            Bitmap bmp = null;
            double scale = 1.0;
            double baselineValue = 0.5;
            int channel = 0;
            bool preserveNakedEdges = false;
            bool lockCoincident = true;
            double tolerance = 0.01;

            // Without a mesh the component stops and sets no output at all.
            if (!DA.GetData(0, ref inputMesh)) return;
            DA.GetData(1, ref bmp);
            DA.GetData(2, ref scale);
            DA.GetData(3, ref baselineValue);
            DA.GetData(4, ref channel);
            if (!DA.GetData(5, ref preserveNakedEdges)) return;
            if (!DA.GetData(6, ref lockCoincident)) return;
            // An unset tolerance falls back to the helper's result, which is given 0.01 as its
            // fallback value.
            if (!DA.GetData(7, ref tolerance)) tolerance = RhinoDocHelpers.GetDocTolerance(0.01);

            // 2. VALIDATION
            if (inputMesh == null || !inputMesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input mesh.");
                // Each early exit still passes the input mesh through so that downstream geometry
                // keeps flowing, while the vector and colour lists stay unset.
                DA.SetData(0, inputMesh);
                return;
            }

            if (bmp == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Bitmap was not supplied or is not a valid System.Drawing.Bitmap. Returning original mesh.");
                DA.SetData(0, inputMesh);
                return;
            }

            if (!MeshUVHelpers.HasTextureCoordinates(inputMesh))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input mesh has no texture coordinates. Returning original mesh.");
                DA.SetData(0, inputMesh);
                return;
            }

            // A scale whose magnitude is under tolerance is treated as no displacement, e.g. scale
            // 0.005 with tolerance 0.01 returns the input mesh.
            if (Math.Abs(scale) < tolerance)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Scale is below the given tolerance. Returning original mesh.");
                DA.SetData(0, inputMesh);
                return;
            }

            // 3. EXECUTION
            Vector3d[] finalVectors;
            Color[] sampledColors;

            var displacedMesh = DisplaceMeshByImage(
                inputMesh,
                bmp,
                scale,
                baselineValue,
                channel,
                preserveNakedEdges,
                lockCoincident,
                tolerance,
                out finalVectors,
                out sampledColors);

            // 4. OUTPUT
            DA.SetData(0, displacedMesh);
            DA.SetDataList(1, finalVectors);
            DA.SetDataList(2, sampledColors);
        }

        /// <summary>
        /// Displaces vertices in <paramref name="mesh"/> using the given <paramref name="bmp"/>, with
        /// optional boundary filtering and coincident-vertex clustering to prevent mesh tearing.
        /// </summary>
        public static Mesh DisplaceMeshByImage(
            Mesh mesh,
            Bitmap bmp,
            double scale,
            double baselineValue,
            int channel,
            bool preserveNakedEdges,
            bool lockCoincident,
            double tolerance,
            out Vector3d[] finalVectors,
            out Color[] sampledColors)
        {
            // All edits go to a duplicate, so the caller's mesh keeps its original vertices.
            Mesh workingMesh = mesh.DuplicateMesh();
            int vCount = workingMesh.Vertices.Count;
            
            finalVectors = new Vector3d[vCount];
            sampledColors = new Color[vCount];
            
            // 1. Determine boundary vertices if requested
            bool[] isBoundaryVertex = preserveNakedEdges ? workingMesh.GetNakedEdgePointStatus() : new bool[vCount];

            // 2. Cache original vertices (we need them to calculate displacement)
            Point3d[] originalPoints = workingMesh.Vertices.ToPoint3dArray();

            // 3. Calculate Displacements independently
            double[] dispLen = new double[vCount];
            Vector3d[] vNorm = new Vector3d[vCount];
            bool[] willMove = new bool[vCount];

            // CalculateDisplacements writes distance, unit normal, move flag and colour for each
            // vertex index, and the apply methods below read only those arrays and the snapshot.
            CalculateDisplacements(
                workingMesh, bmp, scale, baselineValue, channel, isBoundaryVertex,
                ref dispLen, ref vNorm, ref willMove, ref sampledColors);

            // 4. Apply displacements, averaging over coincident clusters if requested
            if (lockCoincident && tolerance > 0)
            {
                ApplyClusteredDisplacement(
                    workingMesh, originalPoints, dispLen, vNorm, willMove, tolerance);
            }
            else
            {
                ApplyIndependentDisplacement(
                    workingMesh, originalPoints, dispLen, vNorm, willMove);
            }

            // 5. Prepare outputs
            for (int i = 0; i < vCount; i++)
            {
                // The reported vector is new position minus original, so it is zero for a vertex
                // that stayed put and reflects the cluster average where clustering applied.
                finalVectors[i] = (Point3d)workingMesh.Vertices[i] - originalPoints[i];
            }

            // Normals are rebuilt only after moving, because CalculateDisplacements needs the
            // original normals to direct the offsets.
            workingMesh.RebuildNormals();
            return workingMesh;
        }

        private static void CalculateDisplacements(
            Mesh m,
            Bitmap bmp,
            double scale,
            double baselineValue,
            int channel,
            bool[] isBoundaryVertex,
            ref double[] dispLen,
            ref Vector3d[] vNorm,
            ref bool[] willMove,
            ref Color[] colors)
        {
            int vCount = m.Vertices.Count;
            int width = bmp.Width;
            int height = bmp.Height;

            for (int i = 0; i < vCount; i++)
            {
                // A vertex with no matching texture coordinate samples UV (0,0).
                var texCoord = i < m.TextureCoordinates.Count ? m.TextureCoordinates[i] : new Point2f(0, 0);

                // Wrap UVs
                double u = texCoord.X % 1.0;
                // Wrapping tiles the image, e.g. u = 1.25 gives 0.25 and u = -0.25 gives -0.25
                // then 0.75, while u = 1.0 lands on column 0.
                if (u < 0) u += 1.0;
                double v = texCoord.Y % 1.0;
                if (v < 0) v += 1.0;

                // UV to pixel coordinate.
                int pixelX = (int)(u * (width - 1));
                if (pixelX < 0) pixelX = 0; else if (pixelX >= width) pixelX = width - 1;
                // V is flipped because bitmap row 0 is the top, so v = 0 reads the bottom row
                // height - 1.
                int pixelY = (int)((1.0 - v) * (height - 1));
                if (pixelY < 0) pixelY = 0; else if (pixelY >= height) pixelY = height - 1;

                Color pixelColor = bmp.GetPixel(pixelX, pixelY);
                // The colour is recorded before the boundary check, so preserved vertices still
                // report what they sampled.
                colors[i] = pixelColor;

                // Boundary check
                if (isBoundaryVertex[i])
                {
                    willMove[i] = false;
                    continue;
                }

                // Extract channel value (normalized 0-1)
                double val = 0.0;
                // Any channel value other than 1 to 4, including out-of-range numbers, falls to
                // luminance, which weights R, G and B by 0.2126, 0.7152 and 0.0722.
                switch (channel)
                {
                    case 1: val = pixelColor.R / 255.0; break; // Red
                    case 2: val = pixelColor.G / 255.0; break; // Green
                    case 3: val = pixelColor.B / 255.0; break; // Blue
                    case 4: val = pixelColor.A / 255.0; break; // Alpha
                    default: val = (0.2126 * pixelColor.R + 0.7152 * pixelColor.G + 0.0722 * pixelColor.B) / 255.0; break;
                }

                // Get normal
                Vector3d normal = m.Normals[i];
                // Unitize fails on a zero-length normal, and such a vertex is left in place
                // because no direction is defined.
                if (!normal.Unitize())
                {
                    willMove[i] = false;
                    continue;
                }
                vNorm[i] = normal;

                // Store displacement
                dispLen[i] = (val - baselineValue) * scale;
                willMove[i] = true;
            }
        }

        private static void ApplyIndependentDisplacement(
            Mesh m,
            Point3d[] originalPoints,
            double[] dispLen,
            Vector3d[] vNorm,
            bool[] willMove)
        {
            for (int i = 0; i < originalPoints.Length; i++)
            {
                if (willMove[i])
                {
                    // Each moving vertex is placed from its snapshot position, so the result does
                    // not depend on the order of writes.
                    m.Vertices.SetVertex(i, originalPoints[i] + vNorm[i] * dispLen[i]);
                }
            }
        }

        private static void ApplyClusteredDisplacement(
            Mesh m,
            Point3d[] originalPoints,
            double[] dispLen,
            Vector3d[] vNorm,
            bool[] willMove,
            double tolerance)
        {
            int vCount = originalPoints.Length;
            
            // Spatial grid hashing
            double invTol = 1.0 / tolerance;
            // The grid maps a cell of size tolerance to the moving vertices in it, e.g. tolerance
            // 0.01 gives invTol 100 and x = 0.0149 falls in cell 1.
            var grid = new Dictionary<(int, int, int), List<int>>();
            
            for (int i = 0; i < vCount; i++)
            {
                // Only moving vertices enter the grid, so fixed ones never join a cluster or get
                // pulled along.
                if (!willMove[i]) continue;
                
                var pt = originalPoints[i];
                var key = (
                    (int)Math.Floor(pt.X * invTol),
                    (int)Math.Floor(pt.Y * invTol),
                    (int)Math.Floor(pt.Z * invTol)
                );

                if (!grid.TryGetValue(key, out var list))
                {
                    list = new List<int>();
                    grid[key] = list;
                }
                list.Add(i);
            }

            // Cluster the vertices that are connected by chains of distances within the given
            // tolerance, searching each point's own and neighbouring hash cells.
            bool[] visited = new bool[vCount];
            // The visited array is shared across all cells, so each vertex ends up in exactly one
            // subcluster, whichever cell first reaches it.
            foreach (var kvp in grid)
            {
                var cluster = kvp.Value;
                int numVertices = cluster.Count;
                if (numVertices == 0) continue;

                for (int i = 0; i < numVertices; i++)
                {
                    if (visited[cluster[i]]) continue;

                    var subCluster = new List<int>();
                    var queue = new Queue<int>();
                    queue.Enqueue(cluster[i]);
                    visited[cluster[i]] = true;

                    // This breadth-first search joins vertices by chains of steps within
                    // tolerance, so one subcluster can span much more than tolerance end to end.
                    while (queue.Count > 0)
                    {
                        int currentVertexIdx = queue.Dequeue();
                        subCluster.Add(currentVertexIdx);

                        var pt1 = originalPoints[currentVertexIdx];

                        // Cells are one tolerance wide, so every point within tolerance lies in
                        // the 27 cells around pt1's own. Each dequeued point scans every other
                        // point in them, which is quadratic in the cell size.
                        int cx = (int)Math.Floor(pt1.X * invTol), cy = (int)Math.Floor(pt1.Y * invTol), cz = (int)Math.Floor(pt1.Z * invTol);
                        var near = new List<int>();
                        for (int dx = -1; dx <= 1; dx++)
                            for (int dy = -1; dy <= 1; dy++)
                                for (int dz = -1; dz <= 1; dz++)
                                    if (grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var cell)) near.AddRange(cell);

                        foreach (int nextVertexIdx in near)
                        {
                            if (visited[nextVertexIdx]) continue;

                            if (!willMove[nextVertexIdx])
                            {
                                visited[nextVertexIdx] = true; // ignore non-moving just in case they got in
                                continue;
                            }

                            var pt2 = originalPoints[nextVertexIdx];
                            // Distance is measured from the dequeued point, not from the seed,
                            // which is what lets the chain grow.
                            if (pt1.DistanceTo(pt2) <= tolerance)
                            {
                                visited[nextVertexIdx] = true;
                                queue.Enqueue(nextVertexIdx);
                            }
                        }
                    }

                    // Now we have a true subCluster of coincident vertices
                    if (subCluster.Count > 0)
                    {
                        // Normals are summed and then unitized, and distances are averaged, e.g.
                        // distances 0.6 and 0.2 give 0.4 along the mean normal.
                        Vector3d avgNormal = Vector3d.Zero;
                        double avgDist = 0.0;
                        for (int k = 0; k < subCluster.Count; k++)
                        {
                            int vIdx = subCluster[k];
                            avgNormal += vNorm[vIdx];
                            avgDist += dispLen[vIdx];
                        }

                        // Opposing normals can sum to zero, and in that case the first member's
                        // normal is used instead.
                        if (!avgNormal.Unitize())
                        {
                            avgNormal = vNorm[subCluster[0]];
                        }

                        avgDist /= subCluster.Count;
                        var finalDisp = avgNormal * avgDist;

                        for (int k = 0; k < subCluster.Count; k++)
                        {
                            int vIdx = subCluster[k];
                            // Every member gets the same offset from its own original point, so
                            // coincident vertices stay together and the mesh does not tear at
                            // seams.
                            m.Vertices.SetVertex(vIdx, originalPoints[vIdx] + finalDisp);
                        }
                    }
                }
            }
        }
    }
}

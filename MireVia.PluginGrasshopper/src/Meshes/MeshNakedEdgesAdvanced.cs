using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using MireVia.PluginGrasshopper;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    /// <summary>
    /// Grasshopper component that splits a mesh's open boundary into outer edges and holes, each
    /// output as a closed polyline with a fitted plane and a planarity flag.
    /// </summary>
    public class MeshNakedEdgesAdvanced : DiversComponent
    {
        public MeshNakedEdgesAdvanced()
            : base(
                "Extract Mesh Naked Edges",
                "MeshBounds",
                "Extracts naked edges from a mesh, classifying them as outer boundaries or holes."
                + "The naked edges will be oriented with the mesh normals and if the mesh has texture coordinates, the seams will be aligned with the given UV coordinate or by default 0,0.",
                "Meshes"
            )
        { }

        public override Guid ComponentGuid => new Guid("e8b2c4d1-7f3a-4e9b-b2c5-1a2b3c4d5e6f");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Meshes", "M", "Mesh to extract boundaries from.", GH_ParamAccess.item);
            pManager.AddNumberParameter("U", "U", "Optional U texture coordinate for seam alignment.", GH_ParamAccess.item);
            pManager.AddNumberParameter("V", "V", "Optional V texture coordinate for seam alignment.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for planarity checks. If omitted, the Rhino document tolerance is used.", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Outer Edges", "OE", "Outer naked edges.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Holes", "H", "Inner holes naked edges.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Outer Planes", "OP", "Planes for outer naked edges.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Hole Planes", "HP", "Planes for holes.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Outer Planar", "OPL", "Indicates if outer naked edges are planar within tolerance.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Hole Planar", "HPL", "Indicates if holes are planar within tolerance.", GH_ParamAccess.list);
            pManager.AddPointParameter("Seam Point", "SP", "The 3D target point evaluated from the input U,V coordinates, used for seam alignment.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh? mesh = null;
            double u = 0.0;
            double v = 0.0;
            double tolerance = 0.01;

            if (!DA.GetData(0, ref mesh)) return;
            DA.GetData(1, ref u);
            DA.GetData(2, ref v);
            if (!DA.GetData(3, ref tolerance))
            {
                tolerance = RhinoDocHelpers.GetDocTolerance(0.01);
            }

            if (mesh == null || !mesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input mesh.");
                return;
            }

            var data = ExtractBoundaries(mesh, tolerance, u, v);

            DA.SetDataList(0, data.OuterEdges);
            DA.SetDataList(1, data.Holes);
            DA.SetDataList(2, data.OuterPlanes);
            DA.SetDataList(3, data.HolePlanes);
            DA.SetDataList(4, data.OuterPlanar);
            DA.SetDataList(5, data.HolePlanar);
            // The seam point output stays empty when the mesh has no texture coordinates or the UV
            // lookup fails.
            if (data.TargetPoint.IsValid)
            {
                DA.SetData(6, data.TargetPoint);
            }
        }

        public static MeshBoundaryData ExtractBoundaries(Mesh M, double tolerance, double u = 0.0, double v = 0.0)
        {
            var data = new MeshBoundaryData();

            // Calculate target point for seam alignment
            MeshUVHitResult targetHit = MeshUVHelpers.HasTextureCoordinates(M)
                ? MeshUVHelpers.GetPointAtUV(M, new Point2d(u, v), true)
                : default;

            Point3d targetPoint = targetHit.Success ? targetHit.Point : Point3d.Unset;
            data.TargetPoint = targetPoint;

            // Compute face normals and build naked edge graph
            M.FaceNormals.ComputeFaceNormals();
            BuildNakedEdgeGraph(M, out var nextNode, out var nodeNormal);

            // Extract raw loops and their local corresponding normals
            ExtractBoundaryLoops(nextNode, nodeNormal, out var loops, out var loopsNormals);

            // Align loops to seam point, compute orientation & planarity, then classify
            ProcessAndClassifyLoops(M, loops, loopsNormals, targetPoint, tolerance, data);

            return data;
        }

        // Builds a directed graph of naked edges based on face boundary orientation.
        private static void BuildNakedEdgeGraph(Mesh M, out Dictionary<(int, int), int> nextNode, out Dictionary<(int, int), Vector3d> nodeNormal)
        {
            nextNode = new Dictionary<(int, int), int>();
            nodeNormal = new Dictionary<(int, int), Vector3d>();
            var outgoing = new Dictionary<int, List<int>>();

            for (int i = 0; i < M.TopologyEdges.Count; i++)
            {
                var connectedFaces = M.TopologyEdges.GetConnectedFaces(i);
                if (connectedFaces.Length == 1)
                {
                    int f = connectedFaces[0];
                    var face = M.Faces[f];
                    Vector3d normal = M.FaceNormals[f];

                    var topEdge = M.TopologyEdges.GetTopologyVertices(i);
                    // Naked edges are walked in the same direction their single face lists them,
                    // so every loop inherits the mesh winding.
                    bool forward = IsEdgeForwardInFace(M, face, topEdge.I, topEdge.J);

                    int startVert = forward ? topEdge.I : topEdge.J;
                    int endVert = forward ? topEdge.J : topEdge.I;

                    // A boundary vertex where loops touch has several naked edges going out
                    // from it, so the graph is keyed by directed edge.
                    nodeNormal[(startVert, endVert)] = normal;
                    if (!outgoing.TryGetValue(startVert, out var ends)) outgoing[startVert] = ends = new List<int>();
                    ends.Add(endVert);
                }
            }

            // Each edge goes on along the first edge out of its end counterclockwise from its way
            // back, around the opening on its right, so loops touching at a vertex stay apart.
            foreach (var (s, e) in nodeNormal.Keys)
            {
                Point3d end = M.TopologyVertices[e];
                Vector3d back = M.TopologyVertices[s] - end, normal = nodeNormal[(s, e)];
                nextNode[(s, e)] = outgoing.TryGetValue(e, out var ends)
                    ? ends.OrderBy(w => Vector3d.VectorAngle(back, M.TopologyVertices[w] - end, normal)).First()
                    : -1;
            }
        }

        private static bool IsEdgeForwardInFace(Mesh M, MeshFace face, int topV1, int topV2)
        {
            // Vertices are stored as mesh vertex indices and mapped to topology indices, because
            // welded duplicates share one topology vertex.
            var faceVerts = face.IsQuad 
                ? new[] { face.A, face.B, face.C, face.D } 
                : new[] { face.A, face.B, face.C };

            for (int j = 0; j < faceVerts.Length; j++)
            {
                int vIdx = faceVerts[j];
                int vIdxNext = faceVerts[(j + 1) % faceVerts.Length];

                int topIdx = M.TopologyVertices.TopologyVertexIndex(vIdx);
                int topIdxNext = M.TopologyVertices.TopologyVertexIndex(vIdxNext);

                if (topIdx == topV1 && topIdxNext == topV2)
                {
                    return true;
                }
                else if (topIdx == topV2 && topIdxNext == topV1)
                {
                    return false;
                }
            }
            // False is returned when the edge is not found in the face, so that edge is then
            // walked J to I.
            return false;
        }

        // Traverses the directed graph to unroll closed loops of topology vertices.
        private static void ExtractBoundaryLoops(Dictionary<(int, int), int> nextNode, Dictionary<(int, int), Vector3d> nodeNormal, out List<List<int>> loops, out List<List<Vector3d>> loopsNormals)
        {
            loops = new List<List<int>>();
            loopsNormals = new List<List<Vector3d>>();

            // Each pass removes the edges it visits, so the outer loop ends once every naked edge
            // is used once.
            while (nextNode.Count > 0)
            {
                var start = nextNode.Keys.First();
                var loop = new List<int>();
                var locNormals = new List<Vector3d>();

                var current = start;
                while (nextNode.ContainsKey(current))
                {
                    loop.Add(current.Item1);
                    locNormals.Add(nodeNormal[current]);
                    int suc = nextNode[current];
                    nextNode.Remove(current);
                    current = (current.Item2, suc);
                    // If the walk reaches an edge already removed, the loop ends there and stays
                    // open, since ContainsKey fails before returning to start.
                    if (current == start) break;
                }

                loops.Add(loop);
                loopsNormals.Add(locNormals);
            }
        }

        // Classifies each loop by its Newell area vector, aligns it to the seam, and checks planarity.
        private static void ProcessAndClassifyLoops(Mesh M, List<List<int>> loops, List<List<Vector3d>> loopsNormals, Point3d targetPoint, double tolerance, MeshBoundaryData data)
        {
            for (int l = 0; l < loops.Count; l++)
            {
                var loop = loops[l];
                var normals = loopsNormals[l];

                ComputeLoopMetrics(M, loop, normals, out Vector3d areaVec, out Vector3d normalSum);

                // A loop whose area vector agrees with the adjacent face normals is an outer boundary.
                double dot = areaVec * normalSum;
                // A dot within rounding of zero, as when the adjacent normals cancel around an open
                // tube or box, tells no side, so the loop stays outer; a loop with no area, as a
                // degenerate or collinear one, is classified as a hole.
                bool isOuter = dot > -RhinoMath.SqrtEpsilon * areaVec.Length * normals.Count;

                // Holes are reversed to follow the mesh orientation
                if (!isOuter)
                {
                    // The loop is reversed before seam alignment, so the seam index refers to the
                    // reversed order.
                    loop.Reverse();
                }

                // Seam alignment (rolling the loop to nearest point from target)
                int seamIndex = targetPoint.IsValid ? FindClosestSeamIndex(M, loop, targetPoint) : 0;

                var alignedLoop = new List<int>(loop.Count);
                for (int i = 0; i < loop.Count; i++)
                {
                    // Rotates the loop so the seam vertex comes first; for example, seamIndex 2 on
                    // a 5-vertex loop gives the order 2,3,4,0,1.
                    int idx = (seamIndex + i) % loop.Count;
                    alignedLoop.Add(loop[idx]);
                }

                Polyline polyline = ConstructPolyline(M, alignedLoop);

                // Plane normal from the summed adjacent face normals
                Vector3d planeNormal = normalSum;
                // If the face normals cancel out, as around an open tube, the loop's own area
                // vector is used; the world Z axis only when that is zero too, so a valid plane
                // can still be built.
                if (planeNormal.Length <= RhinoMath.SqrtEpsilon * normals.Count) planeNormal = areaVec;
                if (planeNormal.IsZero) planeNormal = Vector3d.ZAxis;
                else planeNormal.Unitize();

                // Reference Plane
                var plane = new Plane(polyline[0], planeNormal);

                // Planarity Check
                bool isPlanar = true;
                // Planarity is judged against a plane through the seam vertex, not a best fit
                // plane, so one outlier far from that vertex decides the result.
                for (int i = 0; i < polyline.Count; i++)
                {
                    if (Math.Abs(plane.DistanceTo(polyline[i])) > tolerance)
                    {
                        isPlanar = false;
                        break;
                    }
                }

                if (isOuter)
                {
                    data.OuterEdges.Add(new PolylineCurve(polyline));
                    data.OuterPlanes.Add(plane);
                    data.OuterPlanar.Add(isPlanar);
                }
                else
                {
                    data.Holes.Add(new PolylineCurve(polyline));
                    data.HolePlanes.Add(plane);
                    data.HolePlanar.Add(isPlanar);
                }
            }
        }

        // Computes Newell's orientation vector and the summed face normal for a loop.
        private static void ComputeLoopMetrics(Mesh M, List<int> loop, List<Vector3d> normals, out Vector3d areaVec, out Vector3d normalSum)
        {
            normalSum = Vector3d.Zero;
            var points = new List<Point3d>(loop.Count);

            for (int i = 0; i < loop.Count; i++)
            {
                points.Add((Point3d)M.TopologyVertices[loop[i]]);
                normalSum += normals[i];
            }

            // The Newell vector's direction follows the loop winding and its length is twice the
            // enclosed area.
            areaVec = PolylineHelpers.ComputeNewellAreaVector(points);
        }

        // Finds the index of the loop element closest to the UV-target seam point.
        private static int FindClosestSeamIndex(Mesh M, List<int> loop, Point3d targetPoint)
        {
            int seamIndex = 0;
            double minDist = double.MaxValue;

            for (int i = 0; i < loop.Count; i++)
            {
                Point3d p = (Point3d)M.TopologyVertices[loop[i]];
                // Squared distance is enough for ranking and saves a square root; on ties the
                // first index wins.
                double d = p.DistanceToSquared(targetPoint);
                if (d < minDist)
                {
                    minDist = d;
                    seamIndex = i;
                }
            }

            return seamIndex;
        }

        // Constructs a closed-loop polyline from topological indices.
        private static Polyline ConstructPolyline(Mesh M, List<int> alignedLoop)
        {
            var polyline = new Polyline();
            for (int i = 0; i < alignedLoop.Count; i++)
            {
                polyline.Add((Point3d)M.TopologyVertices[alignedLoop[i]]);
            }
            if (alignedLoop.Count > 0)
            {
                // The first point is repeated at the end so the PolylineCurve is closed.
                polyline.Add((Point3d)M.TopologyVertices[alignedLoop[0]]); // Close the loop
            }
            return polyline;
        }
    }

    /// <summary>
    /// Outer and hole lists stay index-aligned: the curve, plane and flag at one index describe the
    /// same loop.
    /// </summary>
    public class MeshBoundaryData
    {
        public List<PolylineCurve> OuterEdges { get; } = new List<PolylineCurve>();
        public List<PolylineCurve> Holes { get; } = new List<PolylineCurve>();
        public List<Plane> OuterPlanes { get; } = new List<Plane>();
        public List<Plane> HolePlanes { get; } = new List<Plane>();
        public List<bool> OuterPlanar { get; } = new List<bool>();
        public List<bool> HolePlanar { get; } = new List<bool>();
        public Point3d TargetPoint { get; set; } = Point3d.Unset;
    }
}

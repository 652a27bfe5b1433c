/*
 * Extracts iso-polylines from a mesh's texture coordinates, meaning the path where U, or V, equals
 * a given value. ComputeIsoPolyline visits every face edge, and CollectEdgeHit finds where the
 * chosen coordinate crosses the target, interpolating linearly and mapping the crossing to a
 * model-space point. Each hit carries the other coordinate as a sort key. The hits are sorted by
 * that key, Deduplicate drops repeats, and the remaining points form the polyline. U and V share
 * the same code, with the roles of X and Y swapped.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using MireVia.PluginGrasshopper.Goos;
using MireVia.PluginGrasshopper.ParameterComponents;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    public class MeshIsoPolyline : DiversComponent
    {
        public MeshIsoPolyline()
            : base(
                "Mesh Iso Polyline",
                "MeshIso",
                "Extracts U and V iso-polylines from a mesh at given texture coordinate values.",
                "Meshes"
            ) { }

        public override Guid ComponentGuid => new Guid("E6F7A8B9-0C1D-2E3F-4A5B-6C7D8E9F0A1B");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Meshes", "M", "Mesh with texture coordinates.", GH_ParamAccess.item);
            pManager.AddNumberParameter("U", "U", "U texture coordinate value for the U iso-polyline.", GH_ParamAccess.item);
            pManager.AddNumberParameter("V", "V", "V texture coordinate value for the V iso-polyline.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for deduplication and degenerate edge detection. If omitted, the Rhino Mesh Intersections Tolerances Coefficient is used.", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_Polyline(),
                "U Iso",
                "IU",
                "Polyline along the U iso-polyline. Null when U is not supplied.",
                GH_ParamAccess.item
            );

            pManager.AddParameter(
                new Param_Polyline(),
                "V Iso",
                "IV",
                "Polyline along the V iso-polyline. Null when V is not supplied.",
                GH_ParamAccess.item
            );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            double u = 0;
            double v = 0;
            // With no Tolerance input, this becomes RhinoCommon's mesh intersection tolerance
            // coefficient. The same value is compared against texture coordinates in
            // CollectEdgeHit and against point distances in Deduplicate.
            double tolerance = 0;

            if (!DA.GetData(0, ref mesh)) return;

            bool hasU = DA.GetData(1, ref u);
            bool hasV = DA.GetData(2, ref v);
            if (!DA.GetData(3, ref tolerance))
                tolerance = Intersection.MeshIntersectionsTolerancesCoefficient;

            if (!hasU && !hasV)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "At least one of U or V must be provided.");
                return;
            }

            if (!MeshUVHelpers.HasTextureCoordinates(mesh))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mesh has no texture coordinates.");
                return;
            }

            // Each direction is computed only when its value was supplied. A null result, from too
            // few crossings, leaves that output empty.
            DA.SetData(0, hasU ? ComputeIsoPolyline(mesh, u, tolerance, isU: true) : null);
            DA.SetData(1, hasV ? ComputeIsoPolyline(mesh, v, tolerance, isU: false) : null);
        }

        private static GH_Polyline ComputeIsoPolyline(Mesh mesh, double target, double tolerance, bool isU)
        {
            // A shared edge appears in two faces, and this set lets each undirected edge add hits
            // at most once.
            var visitedEdges = new HashSet<long>();
            var hits = new List<(double key, Point3d point)>();

            foreach (var face in mesh.Faces)
            {
                CollectEdgeHit(mesh, face.A, face.B, target, tolerance, isU, visitedEdges, hits);
                CollectEdgeHit(mesh, face.B, face.C, target, tolerance, isU, visitedEdges, hits);

                if (face.IsQuad)
                {
                    CollectEdgeHit(mesh, face.C, face.D, target, tolerance, isU, visitedEdges, hits);
                    CollectEdgeHit(mesh, face.D, face.A, target, tolerance, isU, visitedEdges, hits);
                }
                else
                {
                    CollectEdgeHit(mesh, face.C, face.A, target, tolerance, isU, visitedEdges, hits);
                }
            }

            // Fewer than two hits, before or after deduplication, can't form a segment, so null is
            // returned.
            if (hits.Count < 2) return null;

            // A U iso is ordered by V and a V iso by U, which turns the unordered edge crossings
            // into a path.
            hits.Sort((a, b) => a.key.CompareTo(b.key));
            var unique = Deduplicate(hits, tolerance);
            if (unique.Count < 2) return null;

            var polyline = new Polyline(unique);
            polyline.ReduceSegments(tolerance);
            return new GH_Polyline(polyline);
        }

        private static void CollectEdgeHit(
            Mesh mesh,
            int ia,
            int ib,
            double target,
            double tolerance,
            bool isU,
            HashSet<long> visitedEdges,
            List<(double key, Point3d point)> hits)
        {
            int lo = Math.Min(ia, ib);
            int hi = Math.Max(ia, ib);
            // The smaller index goes in the high 32 bits and the larger in the low 32, so edges
            // 7-3 and 3-7 both give (3 << 32) | 7. The uint cast stops sign extension from
            // overwriting the high half.
            long edgeKey = ((long)lo << 32) | (uint)hi;
            if (!visitedEdges.Add(edgeKey)) return;

            var uvA = mesh.TextureCoordinates[ia];
            var uvB = mesh.TextureCoordinates[ib];
            double da = isU ? uvA.X : uvA.Y;
            double db = isU ? uvB.X : uvB.Y;
            double keyA = isU ? uvA.Y : uvA.X;
            double keyB = isU ? uvB.Y : uvB.X;

            // When both ends have nearly the same coordinate, interpolation would divide by a
            // near-zero difference. Instead, both endpoints count as hits if that coordinate lies
            // within 0.001 of the target.
            if (Math.Abs(da - db) <= tolerance)
            {
                if (Math.Abs(da - target) <= 0.001)
                {
                    hits.Add((keyA, mesh.Vertices[ia]));
                    hits.Add((keyB, mesh.Vertices[ib]));
                }
                return;
            }

            // Example: da = 0.2, db = 0.6 and target 0.5 give t = 0.75, so the hit lies three
            // quarters of the way from A to B in both key and point. A t outside 0..1 means the
            // target lies beyond this edge.
            double t = (target - da) / (db - da);
            if (t < 0.0 || t > 1.0) return;

            Point3d vertA = mesh.Vertices[ia];
            Point3d vertB = mesh.Vertices[ib];
            hits.Add((keyA + t * (keyB - keyA), Lerp(vertA, vertB, t)));
        }

        /// <summary>
        /// Expects the hits already sorted by key. A point is kept only if its key differs from the
        /// last kept key by more than 1e-8 and it lies farther than tolerance from the last kept
        /// point, so a vertex reached through several edges appears once.
        /// </summary>
        private static List<Point3d> Deduplicate(List<(double key, Point3d point)> hits, double tolerance)
        {
            var result = new List<Point3d>(hits.Count);
            double lastKey = double.NaN;
            var last = Point3d.Unset;
            foreach (var (key, point) in hits)
            {
                if (result.Count == 0)
                {
                    result.Add(point);
                    lastKey = key;
                    last = point;
                    continue;
                }
                bool sameKey = Math.Abs(key - lastKey) <= 1e-8;
                bool samePoint = last.DistanceToSquared(point) <= tolerance * tolerance;
                if (!sameKey && !samePoint)
                {
                    result.Add(point);
                    lastKey = key;
                    last = point;
                }
            }
            return result;
        }

        /// <summary>
        /// Interpolates each component linearly: t = 0 gives a and t = 1 gives b.
        /// </summary>
        private static Point3d Lerp(Point3d a, Point3d b, double t)
        {
            return new Point3d(
                a.X + t * (b.X - a.X),
                a.Y + t * (b.Y - a.Y),
                a.Z + t * (b.Z - a.Z));
        }
    }
}

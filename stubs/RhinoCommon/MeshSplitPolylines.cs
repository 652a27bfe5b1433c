// Stand-in for RhinoCommon's Mesh.SplitWithProjectedPolylines. Each polyline segment is projected
// along the mean normal of the faces under it onto the faces that look that way; each cut face is
// re-triangulated along its cuts in its own plane by NetTopologySuite (snap-rounded noding,
// polygonizing, triangulating), and the triangles are gathered into pieces that hang together across
// edges no cut runs along.
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.OverlayNG;
using NetTopologySuite.Operation.Polygonize;
using NetTopologySuite.Triangulate.Polygon;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;

namespace Rhino.Geometry
{
    public static class MeshSplitPolylinesExtensions
    {
        extension(Mesh mesh)
        {
            public Mesh[] SplitWithProjectedPolylines(IEnumerable<PolylineCurve> curves, double tolerance)
            {
                var m = mesh.DuplicateMesh();
                m.Faces.ConvertQuadsToTriangles();
                m.FaceNormals.ComputeFaceNormals();
                // Each segment is projected along the mean normal of the faces nearest its inner points.
                var segs = curves.SelectMany(c => c.ToPolyline().GetSegments()).Where(s => s.Length > tolerance).Select(s =>
                    (Line: s, Dir: new[] { 0.25, 0.5, 0.75 }.Aggregate(Vector3d.Zero, (sum, t) => sum + (Vector3d)m.FaceNormals[m.ClosestMeshPoint(s.PointAt(t), 0)!.FaceIndex]))).ToArray();
                var top = m.TopologyVertices;
                var points = Enumerable.Range(0, top.Count).Select(i => (Point3d)top[i]).ToList();
                var tris = new List<int[]>();
                var cut = new HashSet<long>();
                var gf = new GeometryFactory();
                // Points closer than eps are one; the noding snaps to a grid finer still.
                double eps = tolerance / 100;
                var pm = new PrecisionModel(10 / eps);
                for (int f = 0; f < m.Faces.Count; f++)
                {
                    var face = m.Faces[f];
                    int[] v = [top.TopologyVertexIndex(face.A), top.TopologyVertexIndex(face.B), top.TopologyVertexIndex(face.C)];
                    Point3d a = points[v[0]], b = points[v[1]], c = points[v[2]];
                    Vector3d n = m.FaceNormals[f];
                    var chords = new List<Line>();
                    var onEdges = new List<Point3d>();
                    Point3d[] corners = [a, b, c, a];
                    foreach (var (s, d) in segs.Where(x => x.Dir * n > 0))
                    {
                        var hits = new List<(double S, Point3d P)>();
                        for (int k = 0; k < 3; k++)
                            if (EdgeCrossing(new Line(corners[k], corners[k + 1]), s, d, eps, out var hit)) hits.Add(hit);
                        onEdges.AddRange(hits.Select(h => h.P));
                        foreach (var (t, p) in new[] { (0.0, s.From), (1.0, s.To) })
                        {
                            var q = p + d * ((a - p) * n / (d * n));
                            if (IsLeft(n, a, b, q, eps) && IsLeft(n, b, c, q, eps) && IsLeft(n, c, a, q, eps))
                                hits.Add((t, q));
                        }
                        // In order along the segment, so that a cut through a corner meets its neighbours.
                        hits.Sort((x, y) => x.S.CompareTo(y.S));
                        for (int k = 1; k < hits.Count; k++)
                            if (hits[k - 1].P.DistanceTo(hits[k].P) > eps) chords.Add(new Line(hits[k - 1].P, hits[k].P));
                    }
                    if (onEdges.Count == 0 && chords.Count == 0)
                    {
                        tris.Add(v);
                        continue;
                    }

                    // The face outline, with every point where a cut crosses its edges (so that the
                    // neighbour shares them), and its chords as lines in the face's plane, noded and
                    // polygonized.
                    var plane = new Plane(a, b - a, c - a);
                    Coordinate Flat(Point3d p) => PlanarRegions.ToPlane(plane, p);
                    var outline = Enumerable.Range(0, 3).SelectMany(k => onEdges
                        .Where(p => new Line(corners[k], corners[k + 1]).DistanceTo(p, true) <= eps)
                        .OrderBy(p => p.DistanceTo(corners[k])).Prepend(corners[k])).Append(a);
                    var lines = new List<NtsGeometry> { gf.CreateLineString([.. outline.Select(Flat)]) };
                    lines.AddRange(chords.Select(l => gf.CreateLineString([Flat(l.From), Flat(l.To)])));
                    var polygonizer = new Polygonizer();
                    polygonizer.Add(UnaryUnionNG.Union(gf.BuildGeometry(lines), pm));
                    foreach (var piece in polygonizer.GetPolygons())
                        foreach (var tri in ((GeometryCollection)PolygonTriangulator.Triangulate(piece)).Geometries)
                        {
                            var cs = tri.Coordinates.Take(3).ToArray();
                            if (NetTopologySuite.Algorithm.Orientation.Index(cs[0], cs[1], cs[2]) == NetTopologySuite.Algorithm.OrientationIndex.Clockwise)
                                (cs[1], cs[2]) = (cs[2], cs[1]);
                            var t = cs.Select(co => VertexOf(plane.PointAt(co.X, co.Y), v, points, top.Count, eps)).ToArray();
                            if (t.Distinct().Count() < 3) continue;
                            tris.Add(t);
                            for (int k = 0; k < 3; k++)
                            {
                                Point3d p0 = points[t[k]], p1 = points[t[(k + 1) % 3]];
                                if (chords.Any(l => l.DistanceTo(p0, true) <= eps && l.DistanceTo(p1, true) <= eps)) cut.Add(MeshTopologyExtensions.EdgeKey(t[k], t[(k + 1) % 3]));
                            }
                        }
                }
                return Pieces(tris, points, cut);
            }
        }

        /// <summary>Where the segment, swept along d, crosses the edge line, and the segment parameter there.</summary>
        private static bool EdgeCrossing(Line line, Line s, Vector3d d, double tolerance, out (double S, Point3d P) hit)
        {
            hit = default;
            var sweep = Vector3d.CrossProduct(s.Direction, d);
            double denom = sweep * line.Direction;
            if (Math.Abs(denom) < 1e-12 * sweep.Length * line.Length) return false;
            double u = sweep * (s.From - line.From) / denom;
            var p = line.PointAt(u);
            double t = Vector3d.CrossProduct(p - s.From, d) * sweep / sweep.SquareLength;
            if (u * line.Length < -tolerance || (u - 1) * line.Length > tolerance || t * s.Length < -tolerance || (t - 1) * s.Length > tolerance) return false;
            hit = (t, line.PointAt(Math.Clamp(u, 0, 1)));
            return true;
        }

        /// <summary>Whether q lies left of a→b (seen along n), or within tolerance of that edge.</summary>
        private static bool IsLeft(Vector3d n, Point3d a, Point3d b, Point3d q, double tolerance) =>
            Vector3d.CrossProduct(b - a, q - a) * n / n.Length >= -tolerance * (b - a).Length;

        /// <summary>A face corner, else a cut point already made, else a new point.</summary>
        private static int VertexOf(Point3d p, int[] corners, List<Point3d> points, int firstNew, double tolerance)
        {
            foreach (int i in corners)
                if (points[i].DistanceTo(p) <= tolerance) return i;
            for (int i = firstNew; i < points.Count; i++)
                if (points[i].DistanceTo(p) <= tolerance) return i;
            points.Add(p);
            return points.Count - 1;
        }

        /// <summary>Triangles joined across uncut shared edges; one mesh per group.</summary>
        private static Mesh[] Pieces(List<int[]> tris, List<Point3d> points, HashSet<long> cut)
        {
            var group = MeshTopologyExtensions.Group(tris.Count, i =>
                Enumerable.Range(0, 3).Select(k => MeshTopologyExtensions.EdgeKey(tris[i][k], tris[i][(k + 1) % 3])).Where(key => !cut.Contains(key)));
            return [.. Enumerable.Range(0, tris.Count).GroupBy(i => group[i]).Select(g =>
            {
                var piece = new Mesh();
                var index = new Dictionary<int, int>();
                foreach (int i in g)
                {
                    var t = tris[i].Select(v => index.TryGetValue(v, out int w) ? w : index[v] = piece.Vertices.Add(points[v])).ToArray();
                    piece.Faces.AddFace(t[0], t[1], t[2]);
                }
                piece.Normals.ComputeNormals();
                return piece;
            })];
        }
    }
}

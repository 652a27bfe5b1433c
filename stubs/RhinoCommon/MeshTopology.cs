// Stand-in for RhinoCommon Mesh members on welds and pieces that Rhino3dm lacks:
// ExplodeAtUnweldedEdges, DisjointMeshCount, Weld, MatchEdges, CollapseFacesByArea.
namespace Rhino.Geometry
{
    public static class MeshTopologyExtensions
    {
        extension(Mesh mesh)
        {
            /// <summary>Faces joined through edges whose two faces use the same vertex indices stay together.</summary>
            public Mesh[] ExplodeAtUnweldedEdges()
            {
                var group = Group(mesh.Faces.Count, f =>
                {
                    var face = mesh.Faces[f];
                    int n = face.IsQuad ? 4 : 3;
                    return Enumerable.Range(0, n).Select(k => EdgeKey(face[k], face[(k + 1) % n]));
                });
                return group.Distinct().Select(g =>
                {
                    var piece = mesh.DuplicateMesh();
                    piece.Faces.DeleteFaces(Enumerable.Range(0, group.Length).Where(f => group[f] != g), true);
                    return piece;
                }).ToArray();
            }

            /// <summary>Pieces that share no vertex position.</summary>
            public int DisjointMeshCount => Group(mesh.Faces.Count, f => mesh.TopologyVertices.IndicesFromFace(f).Select(tv => (long)tv)).Distinct().Count();

            /// <summary>
            /// Each corner of faces meeting at an edge at no more than the angle shares one vertex
            /// with the other face; corners that already share a vertex keep sharing it.
            /// </summary>
            public void Weld(double angleToleranceRadians)
            {
                mesh.FaceNormals.ComputeFaceNormals();
                var tvs = mesh.TopologyVertices;
                var edges = mesh.TopologyEdges;
                int nf = mesh.Faces.Count;
                var parent = Group(4 * nf, c => [mesh.Faces[c / 4][c % 4]]);
                int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
                int Corner(int f, int tv) => 4 * f + Array.IndexOf(tvs.IndicesFromFace(f), tv);
                for (int e = 0; e < edges.Count; e++)
                {
                    var faces = edges.GetConnectedFaces(e);
                    var ends = edges.GetTopologyVertices(e);
                    foreach (int f in faces.Skip(1))
                        if (Vector3d.VectorAngle(mesh.FaceNormals[faces[0]], mesh.FaceNormals[f]) <= angleToleranceRadians)
                            foreach (int tv in new[] { ends.I, ends.J }) parent[Find(Corner(f, tv))] = Find(Corner(faces[0], tv));
                }
                var vertexOf = new Dictionary<int, int>();
                for (int f = 0; f < nf; f++)
                {
                    var face = mesh.Faces[f];
                    var v = new int[4];
                    for (int k = 0; k < 4; k++)
                    {
                        int root = Find(4 * f + Math.Min(k, face.IsQuad ? 3 : 2));
                        if (!vertexOf.TryGetValue(root, out v[k])) vertexOf[root] = v[k] = face[k];
                    }
                    mesh.Faces.SetFace(f, v[0], v[1], v[2], v[3]);
                }
                mesh.Vertices.CullUnused();
                mesh.RebuildNormals();
            }

            /// <summary>
            /// Naked-edge vertices within the distance of another naked edge move onto it; with
            /// rachet in four passes at a quarter, half, three quarters and all of the distance.
            /// </summary>
            public bool MatchEdges(double distance, bool rachet)
            {
                bool moved = false;
                int passes = rachet ? 4 : 1;
                for (int pass = 1; pass <= passes; pass++)
                {
                    double reach = distance * pass / passes;
                    var edges = mesh.TopologyEdges;
                    var naked = Enumerable.Range(0, edges.Count).Where(e => edges.GetConnectedFaces(e).Length == 1)
                        .Select(e => edges.GetTopologyVertices(e)).Select(p => (p.I, p.J)).ToList();
                    var ids = naked.SelectMany(p => new[] { p.I, p.J }).Distinct().ToDictionary(tv => tv, mesh.TopologyVertices.MeshVertexIndices);
                    Point3d At(int tv) => mesh.Vertices.Point3dAt(ids[tv][0]);
                    foreach (var (tv, vertices) in ids)
                    {
                        var near = naked.Where(p => p.I != tv && p.J != tv)
                            .Select(p => new Line(At(p.I), At(p.J)).ClosestPoint(At(tv), true))
                            .Where(q => q.DistanceTo(At(tv)) > 0 && q.DistanceTo(At(tv)) <= reach).ToList();
                        if (near.Count == 0) continue;
                        var target = near.MinBy(q => q.DistanceTo(At(tv)));
                        foreach (int v in vertices) mesh.Vertices.SetVertex(v, target);
                        moved = true;
                    }
                }
                return moved;
            }

            /// <summary>Faces of area between the bounds collapse to their centre; degenerate faces are then culled.</summary>
            public int CollapseFacesByArea(double lessThanArea, double greaterThanArea)
            {
                var tvs = mesh.TopologyVertices;
                var same = Enumerable.Range(0, tvs.Count).Select(tvs.MeshVertexIndices).ToArray();
                var corners = Enumerable.Range(0, mesh.Faces.Count).Select(tvs.IndicesFromFace).ToArray();
                int count = 0;
                for (int f = 0; f < corners.Length; f++)
                {
                    double area = MeshTriangles.Of(mesh, f).Sum(t => t.Area);
                    if (area >= lessThanArea || area <= greaterThanArea) continue;
                    var centre = mesh.Faces.GetFaceCenter(f);
                    foreach (int v in corners[f].SelectMany(tv => same[tv])) mesh.Vertices.SetVertex(v, centre);
                    count++;
                }
                if (count > 0)
                {
                    mesh.Faces.CullDegenerateFaces();
                    mesh.Compact();
                }
                return count;
            }
        }

        /// <summary>The same key for the edge a-b and b-a.</summary>
        internal static long EdgeKey(int a, int b) => ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);

        /// <summary>Each item's group (of count items, faces say): items that share any key are joined.</summary>
        internal static int[] Group(int count, Func<int, IEnumerable<long>> keys)
        {
            var parent = Enumerable.Range(0, count).ToArray();
            int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
            var first = new Dictionary<long, int>();
            for (int f = 0; f < parent.Length; f++)
                foreach (long k in keys(f))
                    if (first.TryGetValue(k, out int g)) parent[Find(f)] = Find(g);
                    else first[k] = f;
            return parent.Select((_, f) => Find(f)).ToArray();
        }
    }
}

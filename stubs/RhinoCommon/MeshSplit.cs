// Stand-in for RhinoCommon's Mesh.Split(Plane) and MeshVertexList.Align, computed from the mesh:
// faces wholly on one side are kept, faces across the plane are clipped along it.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public static class MeshSplitExtensions
    {
        extension(Mesh mesh)
        {
            /// <summary>One piece per side of the plane: front (along the normal) first, then back.</summary>
            public Mesh[] Split(Plane plane)
            {
                var pieces = new[] { new Mesh(), new Mesh() };
                var keys = new[] { new Dictionary<(int, int), int>(), new Dictionary<(int, int), int>() };
                foreach (var face in mesh.Faces)
                {
                    int[] idx = face.IsQuad ? [face.A, face.B, face.C, face.D] : [face.A, face.B, face.C];
                    var d = idx.Select(i => plane.DistanceTo(mesh.Vertices.Point3dAt(i))).ToArray();
                    for (int side = 0; side < 2; side++)
                    {
                        double s = side == 0 ? 1 : -1;
                        // A face on the plane goes to the front; one touching it from a side to that side.
                        if (side == 0 ? d.All(x => x <= 0) && d.Any(x => x < 0) : d.All(x => x >= 0)) continue;
                        // Sutherland-Hodgman: the corners on this side and the crossings of the edges.
                        var poly = new List<(int, int)>();
                        for (int k = 0; k < idx.Length; k++)
                        {
                            int n = (k + 1) % idx.Length;
                            if (s * d[k] >= 0) poly.Add((idx[k], idx[k]));
                            if (d[k] * d[n] < 0) poly.Add((Math.Min(idx[k], idx[n]), Math.Max(idx[k], idx[n])));
                        }
                        var v = poly.Select(key => VertexOf(pieces[side], keys[side], key, plane, mesh)).ToArray();
                        if (v.Length == 4) pieces[side].Faces.AddFace(v[0], v[1], v[2], v[3]);
                        else for (int k = 2; k < v.Length; k++) pieces[side].Faces.AddFace(v[0], v[k - 1], v[k]);
                    }
                }
                foreach (var p in pieces) p.Normals.ComputeNormals();
                return pieces.Where(p => p.Faces.Count > 0).ToArray();
            }
        }

        private static int VertexOf(Mesh piece, Dictionary<(int, int), int> keys, (int I, int J) key, Plane plane, Mesh mesh)
        {
            if (keys.TryGetValue(key, out int index)) return index;
            Point3d a = mesh.Vertices.Point3dAt(key.I), b = mesh.Vertices.Point3dAt(key.J);
            double da = plane.DistanceTo(a), db = plane.DistanceTo(b);
            var p = key.I == key.J ? a : a + (b - a) * (da / (da - db));
            return keys[key] = piece.Vertices.Add(p);
        }

        extension(MeshVertexList vertices)
        {
            /// <summary>Each group of chosen vertices within the distance of its first one moves to the group's mean.</summary>
            public bool Align(double distance, IEnumerable<bool> whichVertices)
            {
                var chosen = whichVertices.ToArray();
                var done = new bool[vertices.Count];
                for (int i = 0; i < vertices.Count; i++)
                {
                    if (done[i] || !chosen[i]) continue;
                    var p = vertices.Point3dAt(i);
                    var group = Enumerable.Range(i, vertices.Count - i)
                        .Where(j => !done[j] && chosen[j] && vertices.Point3dAt(j).DistanceTo(p) <= distance).ToList();
                    var mean = new Point3d(group.Average(j => vertices[j].X), group.Average(j => vertices[j].Y), group.Average(j => vertices[j].Z));
                    foreach (int j in group)
                    {
                        vertices.SetVertex(j, mean);
                        done[j] = true;
                    }
                }
                return true;
            }
        }
    }
}

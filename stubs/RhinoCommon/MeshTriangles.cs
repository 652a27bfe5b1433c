// Triangle geometry under the mesh stand-ins (MeshIntersections, MeshClash, MeshTopology):
// each face as one triangle, or two for a quad split along A-C.
namespace Rhino.Geometry
{
    internal readonly record struct Tri(Point3d A, Point3d B, Point3d C)
    {
        public IEnumerable<Point3d> Corners => [A, B, C];
        public IEnumerable<Line> Edges => [new Line(A, B), new Line(B, C), new Line(C, A)];
        public double Area => Vector3d.CrossProduct(B - A, C - A).Length / 2;
    }

    internal static class MeshTriangles
    {
        public static IEnumerable<Tri> Of(Mesh mesh, int face)
        {
            var f = mesh.Faces[face];
            Point3d P(int i) => mesh.Vertices.Point3dAt(i);
            yield return new Tri(P(f.A), P(f.B), P(f.C));
            if (f.IsQuad) yield return new Tri(P(f.A), P(f.C), P(f.D));
        }

        public static IEnumerable<Tri> All(Mesh mesh) => Enumerable.Range(0, mesh.Faces.Count).SelectMany(f => Of(mesh, f));

        /// <summary>Ray parameter (in lengths of direction) where the ray meets the triangle, negative on a miss.</summary>
        public static double RayHit(Point3d origin, Vector3d direction, Tri t)
        {
            Vector3d e1 = t.B - t.A, e2 = t.C - t.A, h = Vector3d.CrossProduct(direction, e2);
            double det = e1 * h;
            if (Math.Abs(det) <= 1e-12 * e1.Length * e2.Length * direction.Length) return -1;
            Vector3d s = origin - t.A, q = Vector3d.CrossProduct(s, e1);
            double u = s * h / det, v = direction * q / det;
            return u < 0 || v < 0 || u + v > 1 ? -1 : e2 * q / det;
        }

        public static double Distance(Tri t, Point3d p)
        {
            var n = Vector3d.CrossProduct(t.B - t.A, t.C - t.A);
            if (n.Unitize())
            {
                var q = p - n * ((p - t.A) * n);
                bool Left(Point3d a, Point3d b) => Vector3d.CrossProduct(b - a, q - a) * n >= 0;
                if (Left(t.A, t.B) && Left(t.B, t.C) && Left(t.C, t.A)) return p.DistanceTo(q);
            }
            return t.Edges.Min(e => e.DistanceTo(p, true));
        }

        /// <summary>Least distance between two triangles, 0 where an edge of one passes through the other.</summary>
        public static double Distance(Tri s, Tri t)
        {
            bool Pierces(Tri a, Tri b) => a.Edges.Any(e => RayHit(e.From, e.Direction, b) is >= 0 and <= 1);
            if (Pierces(s, t) || Pierces(t, s)) return 0;
            return s.Corners.Select(p => Distance(t, p))
                .Concat(t.Corners.Select(p => Distance(s, p)))
                .Concat(s.Edges.SelectMany(a => t.Edges.Select(b => a.MinimumDistanceTo(b))))
                .Min();
        }

        /// <summary>Face pairs (face of a, face of b) that come within the distance, at most max of them.</summary>
        public static List<(int A, int B)> ClosePairs(Mesh a, Mesh b, double distance, int max)
        {
            var pairs = new List<(int, int)>();
            RTree.SearchOverlaps(RTree.CreateMeshFaceTree(a), RTree.CreateMeshFaceTree(b), distance, (_, e) =>
            {
                if (Of(a, e.Id).Any(s => Of(b, e.IdB).Any(t => Distance(s, t) <= distance))) pairs.Add((e.Id, e.IdB));
                e.Cancel = pairs.Count >= max;
            });
            return pairs;
        }
    }
}

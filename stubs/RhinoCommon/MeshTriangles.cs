// Triangle geometry under the mesh stand-ins (MeshIntersections, MeshClash, MeshTopology,
// MeshSurfaceExtensions):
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

        public static double Distance(Tri t, Point3d p) => ClosestOnTriangle(p, t.A, t.B, t.C).D;

        /// <summary>Distance to the closest point of triangle abc and its barycentric weights.</summary>
        internal static (double D, double W0, double W1, double W2) ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d00 = ab * ab, d01 = ab * ac, d11 = ac * ac, d20 = ap * ab, d21 = ap * ac;
            double den = d00 * d11 - d01 * d01;
            if (den > 1e-24)
            {
                double v = (d11 * d20 - d01 * d21) / den, w = (d00 * d21 - d01 * d20) / den;
                if (v >= 0 && w >= 0 && v + w <= 1) return (p.DistanceTo(a + v * ab + w * ac), 1 - v - w, v, w);
            }
            // Outside (or degenerate): the closest point lies on an edge.
            double Along(Point3d s, Point3d e) => s.DistanceToSquared(e) > 0 ? Math.Clamp(new Line(s, e).ClosestParameter(p), 0, 1) : 0;
            double sab = Along(a, b), sbc = Along(b, c), sca = Along(c, a);
            var candidates = new[]
            {
                (p.DistanceTo(a + sab * (b - a)), 1 - sab, sab, 0.0),
                (p.DistanceTo(b + sbc * (c - b)), 0.0, 1 - sbc, sbc),
                (p.DistanceTo(c + sca * (a - c)), sca, 0.0, 1 - sca),
            };
            return candidates.MinBy(x => x.Item1);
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

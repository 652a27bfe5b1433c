// Stand-in for RhinoCommon's Mesh.PullCurve: the curve sampled into a polyline within the
// tolerance and each point moved to the closest point of the mesh (faces as triangles, quads split).
namespace Rhino.Geometry
{
    public static class MeshPullExtensions
    {
        extension(Mesh mesh)
        {
            public PolylineCurve PullCurve(Curve curve, double tolerance)
            {
                var (_, pts) = CurveSampling.Sample(curve, curve.Domain, tolerance);
                return new PolylineCurve(pts.Select(p => MeshPull.ClosestPoint(mesh, p, out _)));
            }
        }
    }

    internal static class MeshPull
    {
        internal static Point3d ClosestPoint(Mesh mesh, Point3d p, out int face)
        {
            var best = Point3d.Unset;
            face = -1;
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                var a = mesh.Vertices.Point3dAt(f.A);
                var c = mesh.Vertices.Point3dAt(f.C);
                var q = OnTriangle(p, a, mesh.Vertices.Point3dAt(f.B), c);
                if (f.IsQuad)
                {
                    var q2 = OnTriangle(p, a, c, mesh.Vertices.Point3dAt(f.D));
                    if (q2.DistanceTo(p) < q.DistanceTo(p)) q = q2;
                }
                if (!best.IsValid || q.DistanceTo(p) < best.DistanceTo(p)) (best, face) = (q, i);
            }
            return best;
        }

        /// <summary>The foot on the triangle's plane when it falls inside, else the nearest edge point.</summary>
        internal static Point3d OnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            var n = Vector3d.CrossProduct(b - a, c - a);
            if (n.SquareLength > 0)
            {
                var q = p - n * ((p - a) * n / n.SquareLength);
                if (IsLeft(n, a, b, q, 0) && IsLeft(n, b, c, q, 0) && IsLeft(n, c, a, q, 0)) return q;
            }
            return new[] { new Line(a, b), new Line(b, c), new Line(c, a) }
                .Select(l => l.ClosestPoint(p, true)).OrderBy(x => x.DistanceTo(p)).First();
        }

        /// <summary>Whether q lies left of a→b (seen along n), or within tolerance of that edge.</summary>
        internal static bool IsLeft(Vector3d n, Point3d a, Point3d b, Point3d q, double tolerance) =>
            Vector3d.CrossProduct(b - a, q - a) * n / n.Length >= -tolerance * (b - a).Length;
    }
}

// Stand-in for RhinoCommon's Mesh.PullCurve: the curve sampled into a polyline within the
// tolerance and each point moved to the closest point of the mesh; then, between two such points,
// where the plane through them along the faces' normals crosses a mesh edge and the segment there
// is off the mesh by more than the tolerance, the crossing is put between them, until each segment
// lies on the mesh.
using Rhino.Geometry.Intersect;

namespace Rhino.Geometry
{
    public static class MeshPullExtensions
    {
        extension(Mesh mesh)
        {
            public PolylineCurve PullCurve(Curve curve, double tolerance)
            {
                var m = mesh.DuplicateMesh();
                m.FaceNormals.ComputeFaceNormals();
                var (_, pts) = CurveSampling.Sample(curve, curve.Domain, tolerance);
                var pulled = pts.Select(p => m.ClosestMeshPoint(p, 0)!.Point).ToArray();
                var result = new List<Point3d> { pulled[0] };
                for (int i = 1; i < pulled.Length; i++) OverEdges(m, pulled[i - 1], pulled[i], tolerance, result, 0);
                return new PolylineCurve(result);
            }
        }

        /// <summary>Adds the points after a up to b, first the edge crossing where a→b is farthest off the mesh.</summary>
        private static void OverEdges(Mesh mesh, Point3d a, Point3d b, double tolerance, List<Point3d> result, int depth)
        {
            var segment = new Line(a, b);
            Vector3d Normal(Point3d p) => mesh.FaceNormals[mesh.ClosestMeshPoint(p, 0)!.FaceIndex];
            var section = new Plane(a, segment.Direction, Normal(a) + Normal(b));
            Point3d split = Point3d.Unset;
            double gap = tolerance;
            for (int e = 0; e < mesh.TopologyEdges.Count && depth < 16; e++)
            {
                var edge = mesh.TopologyEdges.EdgeLine(e);
                if (!Intersection.LinePlane(edge, section, out double u) || u < 0 || u > 1) continue;
                Point3d p = edge.PointAt(u), s = segment.ClosestPoint(p, false);
                // The segment is off the mesh there no farther than from the crossing; a crossing
                // farther off than half the segment is on another side of the mesh.
                double reach = s.DistanceTo(p), t = segment.ClosestParameter(p);
                if (t <= 0 || t >= 1 || reach <= gap || reach > segment.Length / 2) continue;
                double d = s.DistanceTo(mesh.ClosestMeshPoint(s, 0)!.Point);
                if (d > gap) (gap, split) = (d, p);
            }
            if (split.IsValid)
            {
                OverEdges(mesh, a, split, tolerance, result, depth + 1);
                OverEdges(mesh, split, b, tolerance, result, depth + 1);
            }
            else result.Add(b);
        }
    }
}

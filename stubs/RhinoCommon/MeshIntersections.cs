// Stand-in for RhinoCommon's mesh queries that Rhino3dm lacks: Mesh.IsPointInside,
// Intersection.MeshRay and Intersection.MeshMeshPredicate, computed on the mesh triangles.
using Rhino.FileIO;

namespace Rhino.Geometry
{
    public static class MeshInsideExtensions
    {
        extension(Mesh mesh)
        {
            /// <summary>
            /// A point within tolerance of the mesh counts as inside unless strictlyIn; elsewhere
            /// the winding number (the triangles' summed solid angle over 4π) decides.
            /// </summary>
            public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
            {
                var tris = MeshTriangles.All(mesh).ToList();
                if (tris.Count == 0) return false;
                if (tris.Min(t => MeshTriangles.Distance(t, point)) <= tolerance) return !strictlyIn;
                double solidAngle = 0;
                foreach (var t in tris)
                {
                    Vector3d a = t.A - point, b = t.B - point, c = t.C - point;
                    double la = a.Length, lb = b.Length, lc = c.Length;
                    solidAngle += 2 * Math.Atan2(a * Vector3d.CrossProduct(b, c), la * lb * lc + (a * b) * lc + (b * c) * la + (c * a) * lb);
                }
                return Math.Abs(solidAngle) > 2 * Math.PI;
            }
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class MeshIntersectionExtensions
    {
        extension(Intersection)
        {
            /// <summary>The factor mesh intersections scale the model tolerance by.</summary>
            public static double MeshIntersectionsTolerancesCoefficient => 0.0001;

            /// <summary>Parameter of the first hit along the ray, negative on a miss.</summary>
            public static double MeshRay(Mesh mesh, Ray3d ray)
            {
                var hits = MeshTriangles.All(mesh).Select(t => MeshTriangles.RayHit(ray.Position, ray.Direction, t)).Where(t => t >= 0);
                return hits.DefaultIfEmpty(-1).Min();
            }

            /// <summary>True when any two meshes come within tolerance; pairs lists their indices two by two.</summary>
            public static bool MeshMeshPredicate(IEnumerable<Mesh> meshes, double tolerance, out int[] pairs, TextLog? textLog)
            {
                var list = meshes.ToList();
                var found = new List<int>();
                for (int i = 0; i < list.Count; i++)
                    for (int j = i + 1; j < list.Count; j++)
                        if (MeshTriangles.ClosePairs(list[i], list[j], tolerance, 1).Count > 0) found.AddRange([i, j]);
                pairs = found.ToArray();
                return pairs.Length > 0;
            }
        }
    }
}

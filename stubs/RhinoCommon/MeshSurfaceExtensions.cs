// Stand-in for RhinoCommon's mesh evaluation members that Rhino3dm lacks: the closest mesh point
// and the normal at face weights. Faces are handled as
// triangles, a quad split into (A, B, C) and (A, C, D).
using System.Reflection;
using Rhino.Runtime.InteropWrappers;

namespace Rhino.Geometry
{
    public static class MeshSurfaceExtensions
    {
        extension(Mesh mesh)
        {
            /// <summary>The vertex normals weighted by the four face weights.</summary>
            public Vector3d NormalAt(int faceIndex, double t0, double t1, double t2, double t3)
            {
                var normals = mesh.Normals;
                if (normals.Count != mesh.Vertices.Count)
                {
                    normals = mesh.DuplicateMesh().Normals;
                    normals.ComputeNormals();
                }
                MeshFace f = mesh.Faces[faceIndex];
                return t0 * (Vector3d)normals[f.A] + t1 * (Vector3d)normals[f.B] + t2 * (Vector3d)normals[f.C] + t3 * (Vector3d)normals[f.D];
            }

            /// <summary>Null when no face lies within maximumDistance (0 or less: no limit).</summary>
            public MeshPoint? ClosestMeshPoint(Point3d testPoint, double maximumDistance)
            {
                MeshPointDataStruct best = default;
                double bestDist = double.MaxValue;
                for (int fi = 0; fi < mesh.Faces.Count; fi++)
                {
                    MeshFace f = mesh.Faces[fi];
                    int triangles = f.IsQuad ? 2 : 1;
                    for (int k = 0; k < triangles; k++)
                    {
                        int b = k == 0 ? f.B : f.C, c = k == 0 ? f.C : f.D;
                        var (d, w0, w1, w2) = ClosestOnTriangle(testPoint, mesh.Vertices[f.A], mesh.Vertices[b], mesh.Vertices[c]);
                        if (d >= bestDist) continue;
                        bestDist = d;
                        Point3d p = w0 * (Point3d)mesh.Vertices[f.A] + w1 * (Point3d)mesh.Vertices[b] + w2 * (Point3d)mesh.Vertices[c];
                        best = new MeshPointDataStruct
                        {
                            m_face_index = fi, m_ci_type = (uint)ComponentIndexType.MeshFace, m_ci_index = fi, m_edge_index = -1,
                            m_t0 = w0, m_t1 = k == 0 ? w1 : 0, m_t2 = k == 0 ? w2 : w1, m_t3 = k == 0 ? 0 : w2,
                            m_Px = p.X, m_Py = p.Y, m_Pz = p.Z, m_Triangle = k == 0 ? 'A' : 'B',
                        };
                    }
                }
                if (bestDist == double.MaxValue || (maximumDistance > 0 && bestDist > maximumDistance)) return null;
                // Rhino3dm's MeshPoint has only an internal constructor over these data.
                var ctor = typeof(MeshPoint).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, [typeof(Mesh), typeof(MeshPointDataStruct)])!;
                return (MeshPoint)ctor.Invoke([mesh, best]);
            }
        }

        /// <summary>Distance to the closest point of triangle abc and its barycentric weights.</summary>
        private static (double D, double W0, double W1, double W2) ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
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
    }
}

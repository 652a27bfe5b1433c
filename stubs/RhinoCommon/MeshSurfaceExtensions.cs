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
                        var (d, w0, w1, w2) = MeshTriangles.ClosestOnTriangle(testPoint, mesh.Vertices[f.A], mesh.Vertices[b], mesh.Vertices[c]);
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
    }
}

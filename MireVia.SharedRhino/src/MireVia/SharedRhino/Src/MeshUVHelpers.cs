/*
 * Turns a point given in a mesh's texture (UV) space into the matching 3D point on the mesh.
 * GetPointAtUV walks the faces in order and tests each triangle of a face with TryTriUVTo3D for
 * exact containment, returning the first hit. When no triangle contains the query and findClosest
 * is set, it instead keeps the point nearest in UV found by ClosestTriUVTo3D. Triangle weights are
 * written back into the face's four corner slots T0–T3, the form InterpolateUVAtFace takes to
 * rebuild a UV. Texture coordinates are read by vertex index, so they must run parallel to the
 * vertex list.
 */
namespace MireVia.SharedRhino.Src
{
    using Rhino.Geometry;
    using System;
    using System.Linq;

    /// <summary>
    /// Helpers for working with UV coordinates on meshes: ray‑triangle intersection,
    /// closest‑point finding, and barycentric interpolation. UVs are stored in the
    /// mesh's TextureCoordinates array.
    /// </summary>
    public static class MeshUVHelpers
    {
        /// <summary>
        /// True only for a non-null mesh with at least one vertex and at least one texture
        /// coordinate per vertex, which is what indexing TextureCoordinates by vertex index needs.
        /// </summary>
        public static bool HasTextureCoordinates(Mesh mesh)
        {
            return mesh != null &&
                   mesh.TextureCoordinates != null &&
                   mesh.TextureCoordinates.Count >= mesh.Vertices.Count &&
                   mesh.Vertices.Count > 0;
        }

        /// <summary>
        /// Maps a 2D query point in UV space to a 3D surface point using texture
        /// coordinates. Optionally returns the closest point if no exact match
        /// is found.
        /// </summary>
        public static MeshUVHitResult GetPointAtUV(Mesh mesh, Point2d query, bool findClosest)
        {
            // Returned unchanged when nothing is found: FaceIndex -1 and an unset point, with
            // Success left unset.
            var hit = new MeshUVHitResult { FaceIndex = -1, Point = Point3d.Unset };
            if (mesh == null || mesh.TextureCoordinates == null || mesh.TextureCoordinates.Count == 0)
                return hit;

            // Smallest squared UV distance seen so far across all faces; it is only read when
            // findClosest is set.
            double best = double.MaxValue;

            // Iterate over faces, transforming query into barycentric coordinates within each triangle
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                MeshFace face = mesh.Faces[f];
                int i0 = face.A, i1 = face.B, i2 = face.C;
                bool isQuad = face.IsQuad;
                // For a triangle face i3 stays -1, and every later read of uv3 or p3 is guarded by
                // isQuad.
                int i3 = isQuad ? face.D : -1;

                Point2f uv0 = mesh.TextureCoordinates[i0];
                Point2f uv1 = mesh.TextureCoordinates[i1];
                Point2f uv2 = mesh.TextureCoordinates[i2];
                Point2f uv3 = isQuad ? mesh.TextureCoordinates[i3] : Point2f.Unset;

                Point3d p0 = mesh.Vertices[i0];
                Point3d p1 = mesh.Vertices[i1];
                Point3d p2 = mesh.Vertices[i2];
                Point3d p3 = isQuad ? mesh.Vertices[i3] : Point3d.Unset;

                // Triangle 0: (uv0,uv1,uv2) ↔ (p0,p1,p2)
                if (TryTriUVTo3D(uv0, uv1, uv2, p0, p1, p2, query, out var P, out var w0, out var w1, out var w2))
                {
                    // The first containing triangle wins, so where faces overlap or share an edge
                    // in UV the lowest face index is returned.
                    return MakeHit(P, faceIndex: f, t0: w0, t1: w1, t2: w2, t3: 0.0);
                }
                // Triangle 1 of quad: (uv0,uv2,uv3) ↔ (p0,p2,p3)
                if (isQuad && TryTriUVTo3D(uv0, uv2, uv3, p0, p2, p3, query, out P, out w0, out w1, out w2))
                {
                    // This triangle uses corners A, C, D, so its three weights land in T0, T2, T3
                    // and B gets zero; the other quad triangles map their weights the same way.
                    return MakeHit(P, faceIndex: f, t0: w0, t1: 0.0, t2: w1, t3: w2);
                }
                // Triangle 2: (uv0,uv1,uv3) ↔ (p0,p1,p3)
                if (isQuad && TryTriUVTo3D(uv0, uv1, uv3, p0, p1, p3, query, out P, out w0, out w1, out w2))
                {
                    return MakeHit(P, faceIndex: f, t0: w0, t1: w1, t2: 0.0, t3: w2);
                }
                // Triangle 3: (uv1,uv2,uv3) ↔ (p1,p2,p3)
                if (isQuad && TryTriUVTo3D(uv1, uv2, uv3, p1, p2, p3, query, out P, out w0, out w1, out w2))
                {
                    return MakeHit(P, faceIndex: f, t0: 0.0, t1: w0, t2: w1, t3: w2);
                }

                if (findClosest)
                {
                    // Compute distance‑squared from query to each triangle in UV space.
                    double d2;
                    // The strict < keeps the earlier candidate on equal distances, so ties resolve
                    // to the lower face and triangle.
                    if (ClosestTriUVTo3D(uv0, uv1, uv2, p0, p1, p2, query, out P, out w0, out w1, out w2, out d2) && d2 < best)
                    {
                        best = d2; hit = MakeHit(P, faceIndex: f, t0: w0, t1: w1, t2: w2, t3: 0.0);
                    }
                    if (isQuad && ClosestTriUVTo3D(uv0, uv2, uv3, p0, p2, p3, query, out P, out w0, out w1, out w2, out d2) && d2 < best)
                    {
                        best = d2; hit = MakeHit(P, faceIndex: f, t0: w0, t1: 0.0, t2: w1, t3: w2);
                    }
                    if (isQuad && ClosestTriUVTo3D(uv0, uv1, uv3, p0, p1, p3, query, out P, out w0, out w1, out w2, out d2) && d2 < best)
                    {
                        best = d2; hit = MakeHit(P, faceIndex: f, t0: w0, t1: w1, t2: 0.0, t3: w2);
                    }
                    if (isQuad && ClosestTriUVTo3D(uv1, uv2, uv3, p1, p2, p3, query, out P, out w0, out w1, out w2, out d2) && d2 < best)
                    {
                        best = d2; hit = MakeHit(P, faceIndex: f, t0: 0.0, t1: w0, t2: w1, t3: w2);
                    }
                }
            }
            return hit;
        }

        private static MeshUVHitResult MakeHit(Point3d p, int faceIndex, double t0, double t1, double t2, double t3)
        {
            return new MeshUVHitResult
            {
                Success = true,
                Point = p,
                FaceIndex = faceIndex,
                T0 = t0,
                T1 = t1,
                T2 = t2,
                T3 = t3
            };
        }

        /// <summary>
        /// Interpolates a UV coordinate within a specific face using barycentric weights.
        /// </summary>
        public static Point2f InterpolateUVAtFace(Mesh mesh, int faceIndex, double t0, double t1, double t2, double t3)
        {
            // Out-of-range faces give Point2f.Unset; the face's vertex indices must also be valid
            // in TextureCoordinates.
            if (faceIndex < 0 || faceIndex >= mesh.Faces.Count) return Point2f.Unset;
            MeshFace face = mesh.Faces[faceIndex];
            Point2f uv0 = mesh.TextureCoordinates[face.A];
            Point2f uv1 = mesh.TextureCoordinates[face.B];
            Point2f uv2 = mesh.TextureCoordinates[face.C];
            Point2f uv3 = face.IsQuad ? mesh.TextureCoordinates[face.D] : Point2f.Unset;

            // Weighted sum of corner UVs; for a triangle face t3 is multiplied by zero, so e.g.
            // weights 0.5, 0.5 on A (0,0) and B (1,0) give (0.5, 0).
            float u = (float)(t0 * uv0.X + t1 * uv1.X + t2 * uv2.X + t3 * (face.IsQuad ? uv3.X : 0.0));
            float v = (float)(t0 * uv0.Y + t1 * uv1.Y + t2 * uv2.Y + t3 * (face.IsQuad ? uv3.Y : 0.0));
            return new Point2f(u, v);
        }

        /// <summary>
        /// Solves for barycentric weights of a point in UV space and uses them to
        /// compute its corresponding 3D position; returns false if the UV lies outside.
        /// </summary>
        public static bool TryTriUVTo3D(
            Point2f uvA, Point2f uvB, Point2f uvC,
            Point3d pA, Point3d pB, Point3d pC,
            Point2d query, out Point3d p3d, out double w0, out double w1, out double w2)
        {
            p3d = Point3d.Unset; w0 = w1 = w2 = 0.0;
            // Compute area factors
            double denom = (double)(uvB.X - uvA.X) * (uvC.Y - uvA.Y) - (double)(uvC.X - uvA.X) * (uvB.Y - uvA.Y);
            // Near-zero area means collapsed UVs with no unique weights.
            if (Math.Abs(denom) < 1e-9) return false;

            double l1 = (query.X - uvA.X) * (uvC.Y - uvA.Y) - (uvC.X - uvA.X) * (query.Y - uvA.Y);
            double l2 = (uvB.X - uvA.X) * (query.Y - uvA.Y) - (query.X - uvA.X) * (uvB.Y - uvA.Y);
            w1 = l1 / denom;
            // Cramer's rule: for A (0,0), B (1,0), C (0,1) and query (0.25, 0.5), denom is 1, so
            // w1 = 0.25, w2 = 0.5 and w0 = 0.25.
            w2 = l2 / denom;
            w0 = 1.0 - w1 - w2;
            // The small negative allowance lets points lying on an edge count as inside despite
            // rounding.
            if (w0 < -1e-8 || w1 < -1e-8 || w2 < -1e-8) return false;

            // interpolate 3D
            p3d = new Point3d(
                w0 * pA.X + w1 * pB.X + w2 * pC.X,
                w0 * pA.Y + w1 * pB.Y + w2 * pC.Y,
                w0 * pA.Z + w1 * pB.Z + w2 * pC.Z
            );
            return true;
        }

        /// <summary>
        /// Computes the closest point in UV ↔ 3D correspondence.
        /// </summary>
        public static bool ClosestTriUVTo3D(
            Point2f uva, Point2f uvb, Point2f uvc,
            Point3d pa, Point3d pb, Point3d pc,
            Point2d q,
            out Point3d p3, out double w0, out double w1, out double w2, out double dist2)
        {
            p3 = Point3d.Unset; w0 = w1 = w2 = 0; dist2 = double.MaxValue;
            // convert to doubles
            Point2d a = new(uva.X, uva.Y);
            Point2d b = new(uvb.X, uvb.Y);
            Point2d c = new(uvc.X, uvc.Y);

            // ab, ac edges
            Vector2d ab = b - a;
            Vector2d ac = c - a;
            // Zero cross product of the edges means a degenerate UV triangle, reported as no
            // result.
            if (Math.Abs(ab.X * ac.Y - ab.Y * ac.X) < 1.0E-12)
                return false;

            Vector2d ap = q - a;
            double d1 = Dot2d(ab, ap);
            double d2 = Dot2d(ac, ap);
            // The checks below test the query's Voronoi region in order: vertex A, vertex B, edge
            // AB, vertex C, edge AC, edge BC, then the interior.
            if (d1 <= 0.0 && d2 <= 0.0)
            {
                w0 = 1.0; w1 = 0.0; w2 = 0.0; dist2 = (q - a).SquareLength;
                p3 = pa;
                return true;
            }

            Vector2d bp = q - b;
            double d3 = Dot2d(ab, bp);
            double d4 = Dot2d(ac, bp);
            if (d3 >= 0.0 && d4 <= d3)
            {
                w0 = 0.0; w1 = 1.0; w2 = 0.0; dist2 = (q - b).SquareLength;
                p3 = pb;
                return true;
            }

            double vc = d1 * d4 - d3 * d2;
            // Example with A (0,0), B (2,0), C (0,2), q (1,-1): d1 = 2, d2 = -2, d3 = d4 = -2, vc
            // = -8, so edge AB is chosen, t = 0.5, the closest point is (1,0) and dist2 = 1.
            if (vc <= 0.0 && d1 >= 0.0 && d3 <= 0.0)
            {
                // Fraction of the way from A to B at which q projects onto the edge.
                double t = d1 / (d1 - d3); // distance ratio along ab
                w0 = 1.0 - t; w1 = t; w2 = 0.0;
                // dist2 is measured in UV space, while the 3D point uses the same weights on the
                // 3D corners.
                dist2 = (q - (a + t * ab)).SquareLength;
                p3 = new Point3d(
                    w0 * pa.X + w1 * pb.X,
                    w0 * pa.Y + w1 * pb.Y,
                    w0 * pa.Z + w1 * pb.Z
                );
                return true;
            }

            Vector2d cp = q - c;
            double d5 = Dot2d(ab, cp);
            double d6 = Dot2d(ac, cp);
            if (d6 >= 0.0 && d5 <= d6)
            {
                w0 = 0.0; w1 = 0.0; w2 = 1.0; dist2 = (q - c).SquareLength;
                p3 = pc;
                return true;
            }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0.0 && d2 >= 0.0 && d6 <= 0.0) // region AC
            {
                double t = d2 / (d2 - d6);
                w0 = 1.0 - t; w1 = 0.0; w2 = t;
                dist2 = (q - (a + t * ac)).SquareLength;
                p3 = new Point3d(
                    w0 * pa.X + w2 * pc.X,
                    w0 * pa.Y + w2 * pc.Y,
                    w0 * pa.Z + w2 * pc.Z
                );
                return true;
            }

            double va = d3 * d6 - d5 * d4;

            // B–C region (between edges BC)
            if (va <= 0.0 && (d4 - d3) >= 0.0 && ((d5 - d6) >= 0.0))
            {
                // Fraction of the way from B to C at which q projects onto that edge.
                double t = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                w0 = 0.0; w1 = 1.0 - t; w2 = t;
                dist2 = (q - (b + t * (c - b))).SquareLength;
                p3 = new Point3d(
                    w1 * pb.X + w2 * pc.X,
                    w1 * pb.Y + w2 * pc.Y,
                    w1 * pb.Z + w2 * pc.Z
                );
                return true;
            }

            // Inside face: combine all three edges
            double den = va + vb + vc;
            if (Math.Abs(den) < 1.0E-18) return false;
            double invDen = 1.0 / den;
            double t1 = vb * invDen;
            double t2 = vc * invDen;
            w0 = 1.0 - t1 - t2; w1 = t1; w2 = t2;
            Point2d uvClosest = new(w0 * a.X + w1 * b.X + w2 * c.X, w0 * a.Y + w1 * b.Y + w2 * c.Y);
            dist2 = (q - uvClosest).SquareLength;
            p3 = new Point3d(
                w0 * pa.X + w1 * pb.X + w2 * pc.X,
                w0 * pa.Y + w1 * pb.Y + w2 * pc.Y,
                w0 * pa.Z + w1 * pb.Z + w2 * pc.Z
            );
            return true;
        }

        /// <summary>
        /// Plain 2D dot product, used for the edge projections in ClosestTriUVTo3D.
        /// </summary>
        private static double Dot2d(Vector2d a, Vector2d b) => a.X * b.X + a.Y * b.Y;
    }
}

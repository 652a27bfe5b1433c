/*
 * Holds a mesh hit's success flag, point, face index and four values T0 to T3.
 */
using Rhino.Geometry;

namespace MireVia.SharedRhino.Src
{
    public struct MeshUVHitResult
    {
        public bool Success;
        public Point3d Point;
        public int FaceIndex;
        public double T0, T1, T2, T3;
    }
}

// Stand-in for RhinoCommon's Mesh.PullCurve: the curve sampled into a polyline within the
// tolerance and each point moved to the closest point of the mesh.
namespace Rhino.Geometry
{
    public static class MeshPullExtensions
    {
        extension(Mesh mesh)
        {
            public PolylineCurve PullCurve(Curve curve, double tolerance)
            {
                var (_, pts) = CurveSampling.Sample(curve, curve.Domain, tolerance);
                return new PolylineCurve(pts.Select(p => mesh.ClosestMeshPoint(p, 0)!.Point));
            }
        }
    }
}

// Stand-in for RhinoCommon's Rhino.Geometry.Intersect.MeshClash: places where two meshes come
// within a distance of each other, found face pair by face pair.
namespace Rhino.Geometry.Intersect
{
    public class MeshClash
    {
        public Mesh MeshA { get; private init; } = null!;
        public Mesh MeshB { get; private init; } = null!;

        public static MeshClash[] Search(Mesh meshA, Mesh meshB, double distance, int maxEventCount)
            => MeshTriangles.ClosePairs(meshA, meshB, distance, maxEventCount)
                .Select(_ => new MeshClash { MeshA = meshA, MeshB = meshB }).ToArray();
    }
}

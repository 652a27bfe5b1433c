using MireVia.PluginGrasshopper.Components.Meshes;
using Rhino.Geometry;

namespace MireVia.Tests;

public partial class MeshesTests
{
    [Fact]
    public void MeshNakedEdgesAdvanced_splits_outer_edge_and_hole_with_seam_at_the_uv()
    {
        var c = SolveUv(new MeshNakedEdgesAdvanced(), UvGrid(3, hole: true), 1.0, 1.0);
        var outer = (PolylineCurve)Gh.Items(c, 0).Single()!;
        var hole = (PolylineCurve)Gh.Items(c, 1).Single()!;
        Assert.Equal((13, 5), (outer.PointCount, hole.PointCount));
        Assert.Equal(new Point3d(3, 3, 0), outer.PointAtStart);
        Assert.Equal(new Point3d(3, 3, 0), Gh.Items(c, 6).Single());
        Assert.Equal([true, true], Gh.Items(c, 4).Concat(Gh.Items(c, 5)));
    }
}

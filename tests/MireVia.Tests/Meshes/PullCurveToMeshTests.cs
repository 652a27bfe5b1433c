using MireVia.PluginGrasshopper.Components.Meshes;
using Rhino.Geometry;

namespace MireVia.Tests;

public partial class MeshesTests
{
    [Fact]
    public void PullCurveToMesh_pulls_a_line_down_onto_the_mesh()
    {
        var c = new PullCurveToMesh();
        Gh.Set(c, 0, UvGrid(2));
        Gh.Set(c, 1, new LineCurve(new Point3d(0.5, 0.5, 3), new Point3d(1.5, 1, 3)));
        Gh.Solve(c);
        var pl = Assert.IsType<Polyline>(Assert.Single(Gh.Items(c, 0)));
        Assert.Equal([new Point3d(0.5, 0.5, 0), new Point3d(1.5, 1, 0)], pl);
    }
}

using MireVia.PluginGrasshopper.Components.Meshes;
using Rhino.Geometry;

namespace MireVia.Tests;

public partial class MeshesTests
{
    [Fact]
    public void UVFromMeshPoint_gives_back_the_uv_of_a_mesh_point()
    {
        var m = UvGrid();
        var c = new UVFromMeshPoint();
        Gh.Set(c, 0, m);
        Gh.Set(c, 1, m.ClosestMeshPoint(new Point3d(0.5, 1.5, 3), 0)!);
        Gh.Solve(c);
        Assert.Equal(0.25, (double)Gh.Items(c, 0).Single()!, 6);
        Assert.Equal(0.75, (double)Gh.Items(c, 1).Single()!, 6);
    }
}

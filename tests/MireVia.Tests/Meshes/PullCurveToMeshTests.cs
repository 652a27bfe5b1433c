using MireVia.PluginGrasshopper.Components.Meshes;
using Rhino.Geometry;

namespace MireVia.Tests;

public partial class MeshesTests
{
    /// <summary>An n by n grid of unit quads in the XY plane.</summary>
    internal static Mesh Grid(int n)
    {
        var m = new Mesh();
        for (int j = 0; j <= n; j++)
            for (int i = 0; i <= n; i++) m.Vertices.Add(i, j, 0);
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++) m.Faces.AddFace(j * (n + 1) + i, j * (n + 1) + i + 1, (j + 1) * (n + 1) + i + 1, (j + 1) * (n + 1) + i);
        m.Normals.ComputeNormals();
        return m;
    }

    [Fact]
    public void PullCurveToMesh_pulls_a_line_down_onto_the_mesh()
    {
        var c = new PullCurveToMesh();
        Gh.Set(c, 0, Grid(2));
        Gh.Set(c, 1, new LineCurve(new Point3d(0.5, 0.5, 3), new Point3d(1.5, 1, 3)));
        Gh.Solve(c);
        var pl = Assert.IsType<Polyline>(Assert.Single(Gh.Items(c, 0)));
        Assert.Equal([new Point3d(0.5, 0.5, 0), new Point3d(1.5, 1, 0)], pl);
    }
}

using Grasshopper.Kernel;
using MireVia.PluginGrasshopper.Components.Meshes;
using Rhino.Geometry;

namespace MireVia.Tests;

public partial class MeshesTests
{
    /// <summary>An n x n grid of unit quads on World XY, UVs 0..1 along x and y; hole leaves out the middle face.</summary>
    private static Mesh UvGrid(int n = 2, bool hole = false)
    {
        var m = new Mesh();
        for (int j = 0; j <= n; j++)
            for (int i = 0; i <= n; i++) { m.Vertices.Add(i, j, 0); m.TextureCoordinates.Add((double)i / n, (double)j / n); }
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
                if (!hole || i != n / 2 || j != n / 2) m.Faces.AddFace(j * (n + 1) + i, j * (n + 1) + i + 1, (j + 1) * (n + 1) + i + 1, (j + 1) * (n + 1) + i);
        m.RebuildNormals();
        return m;
    }

    [Theory]
    [InlineData(3, 1.5, 0)]
    [InlineData(9, 1.5, 1)]
    [InlineData(-1, 0.5, 1)]
    public void MeshFacePointAndNormal_gives_face_center_and_normal_clamping_the_index(int index, double xy, int warnings)
    {
        var c = new MeshFacePointAndNormal();
        Gh.Set(c, 0, UvGrid());
        Gh.Set(c, 1, index);
        Gh.Solve(c);
        Assert.Equal(new Point3d(xy, xy, 0), Gh.Items(c, 0).Single());
        Assert.Equal(Vector3d.ZAxis, Gh.Items(c, 1).Single());
        Assert.Equal(warnings, Gh.Messages(c, GH_RuntimeMessageLevel.Warning).Count);
    }
}

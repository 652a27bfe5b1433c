using System.Drawing;
using MireVia.PluginGrasshopper.Components.Meshes;
using Rhino.Geometry;

namespace MireVia.Tests;

public partial class MeshesTests
{
    [Fact]
    public void ApplyDisplacementMapToMesh_moves_only_white_mapped_vertices_by_Scale()
    {
        // Texture coordinates wrap, so u and v of 0 and 1 sample the left column's bottom pixel
        // and v = 0.5 the top one: only the middle row of the grid sees white.
        using var bmp = new Bitmap(2, 2);
        for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) bmp.SetPixel(x, y, x + y == 0 ? Color.White : Color.Black);
        var c = new ApplyDisplacementMapToMesh();
        Gh.Set(c, 0, UvGrid());
        Gh.Set(c, 1, bmp);
        Gh.Set(c, 2, 2.0);
        Gh.Set(c, 3, 0.0);
        Gh.Solve(c);
        Assert.Equal(Enumerable.Range(0, 9).Select(i => i / 3 == 1 ? new Vector3d(0, 0, 2) : Vector3d.Zero), Gh.Items(c, 1).Cast<Vector3d>());
        Assert.Equal(2, ((Mesh)Gh.Items(c, 0).Single()!).Vertices[4].Z);
    }
}

using System.Drawing;
using MireVia.PluginGrasshopper.Components.Meshes;
using Rhino.Geometry;

namespace MireVia.Tests;

public partial class MeshesTests
{
    [Fact]
    public void ApplyDisplacementMapToMesh_moves_only_white_mapped_vertices_by_Scale()
    {
        // UVs wrap (1 samples as 0): v = 0.5, the grid's middle row, alone samples the top-left pixel.
        using var bmp = new Bitmap(2, 2);
        for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) bmp.SetPixel(x, y, x + y == 0 ? Color.White : Color.Black);
        var c = SolveUv(new ApplyDisplacementMapToMesh(), UvGrid(), bmp, 2.0, 0.0);
        Assert.Equal(Enumerable.Range(0, 9).Select(i => i / 3 == 1 ? new Vector3d(0, 0, 2) : Vector3d.Zero), Gh.Items(c, 1).Cast<Vector3d>());
    }
}

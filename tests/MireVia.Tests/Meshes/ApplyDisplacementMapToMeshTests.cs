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

    [Fact]
    public void ApplyDisplacementMapToMesh_locks_seam_copies_that_fall_in_neighbouring_cells()
    {
        // Two unwelded quads: the seam copies at x = 1 and x = 1 - 1e-6 lie in neighbouring 0.01
        // cells; the left quad samples black, the right one white.
        var m = new Mesh();
        foreach (var (x0, x1, u) in new[] { (0.0, 1.0, 0.0), (1 - 1e-6, 2.0, 0.9) })
        {
            int b = m.Vertices.Count;
            m.Vertices.Add(x0, 0, 0); m.Vertices.Add(x1, 0, 0); m.Vertices.Add(x1, 1, 0); m.Vertices.Add(x0, 1, 0);
            for (int k = 0; k < 4; k++) m.TextureCoordinates.Add(u, 0);
            m.Faces.AddFace(b, b + 1, b + 2, b + 3);
        }
        m.RebuildNormals();
        using var bmp = new Bitmap(3, 1);
        for (int x = 0; x < 3; x++) bmp.SetPixel(x, 0, x == 0 ? Color.Black : Color.White);
        var v = Gh.Items(SolveUv(new ApplyDisplacementMapToMesh(), m, bmp, 1.0, 0.0), 1).Cast<Vector3d>().ToList();
        Assert.All(new[] { 1, 2, 4, 7 }, i => Assert.Equal(0.5, v[i].Z, 6));
    }
}

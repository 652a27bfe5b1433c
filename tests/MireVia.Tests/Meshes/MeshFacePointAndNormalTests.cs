/*
 * Checks the face centre and normal a mesh face component gives on a 2 x 2 grid of unit quads.
 * UvGrid builds the mesh, SolveUv feeds inputs by position and solves, and the theory compares the
 * centre, the normal and the warning count for indices inside and outside the face range.
 */
using Grasshopper.Kernel;
using MireVia.PluginGrasshopper.Components.Meshes;
using Rhino.Geometry;

namespace MireVia.Tests;

public partial class MeshesTests
{
    // n x n unit quads on World XY, UV 0..1 along x and y; hole leaves out the middle face.
    internal static Mesh UvGrid(int n = 2, bool hole = false)
    {
        var m = new Mesh();
        for (int j = 0; j <= n; j++)
            for (int i = 0; i <= n; i++) { m.Vertices.Add(i, j, 0); m.TextureCoordinates.Add((double)i / n, (double)j / n); }
        // Faces run row by row, so for n = 2 face 3 is (i 1, j 1) on vertices 4, 5, 8, 7; with
        // hole, n / 2 picks that same face.
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
                if (!hole || i != n / 2 || j != n / 2) m.Faces.AddFace(j * (n + 1) + i, j * (n + 1) + i + 1, (j + 1) * (n + 1) + i + 1, (j + 1) * (n + 1) + i);
        m.RebuildNormals();
        return m;
    }

    // Feeds input i with inputs[i] (null: left empty) and solves.
    private static GH_Component SolveUv(GH_Component c, params object?[] inputs)
    {
        // A null entry skips Gh.Set, so that input stays empty.
        for (int i = 0; i < inputs.Length; i++) if (inputs[i] is not null) Gh.Set(c, i, inputs[i]);
        Gh.Solve(c);
        return c;
    }

    /// <summary>
    /// Index 3, the last face, gives centre (1.5, 1.5) with no warning; 9 gives face 3 again and -1
    /// gives face 0 at (0.5, 0.5), each with one warning.
    /// </summary>
    [Theory]
    [InlineData(3, 1.5, 0)]
    [InlineData(9, 1.5, 1)]
    [InlineData(-1, 0.5, 1)]
    public void MeshFacePointAndNormal_gives_face_center_and_normal_clamping_the_index(int index, double xy, int warnings)
    {
        var c = SolveUv(new MeshFacePointAndNormal(), UvGrid(), index);
        Assert.Equal(new Point3d(xy, xy, 0), Gh.Items(c, 0).Single());
        Assert.Equal(Vector3d.ZAxis, Gh.Items(c, 1).Single());
        Assert.Equal(warnings, Gh.Messages(c, GH_RuntimeMessageLevel.Warning).Count);
    }
}

using Grasshopper.Kernel;
using MireVia.PluginGrasshopper.Components.Curves;
using MireVia.PluginGrasshopper.Components.Polylines;
using Rhino.Geometry;

namespace MireVia.Tests;

public partial class PolylinesTests
{
    internal static Polyline Outline(params double[] xy)
    {
        var pl = new Polyline();
        for (int i = 0; i <= xy.Length; i += 2) pl.Add(xy[i % xy.Length], xy[(i + 1) % xy.Length], 0);
        return pl;
    }

    /// <summary>The distinct points of the roof polylines above the base, x then y ascending.</summary>
    internal static List<Point3d> Ridge(IEnumerable<object?> roofs) => roofs.SelectMany(r => r is Curve c && c.TryGetPolyline(out var p) ? p : (Polyline)r!)
        .Where(p => p.Z > 0).Select(p => new Point3d(Math.Round(p.X, 6), Math.Round(p.Y, 6), Math.Round(p.Z, 6))).Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();

    private static List<object?> Skeleton(Polyline outline, params object[] angles)
    {
        var c = new StraightSkeleton();
        Gh.Set(c, 0, outline);
        Gh.Set(c, 1, angles);
        Gh.Solve(c);
        return Gh.Items(c, 0);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StraightSkeleton_rectangle_ridge_runs_along_the_long_axis_at_half_width(bool clockwise)
    {
        var outline = clockwise ? Outline(0, 0, 0, 2, 6, 2, 6, 0) : Outline(0, 0, 6, 0, 6, 2, 0, 2);
        var input = new Polyline(outline);
        var roofs = Skeleton(outline, Math.PI / 4);
        Assert.Equal(new[] { new Point3d(1, 1, 1), new Point3d(5, 1, 1) }, Ridge(roofs));
        // Roof i stands on input edge i, whichever way the input runs.
        for (int i = 0; i < 4; i++)
            Assert.Equal(new[] { input[i], input[i + 1] }.OrderBy(p => p.X + 10 * p.Y), ((Polyline)roofs[i]!).Take(2).OrderBy(p => p.X + 10 * p.Y));
    }

    [Fact]
    public void StraightSkeleton_and_its_obsolete_twin_keep_the_angles_of_a_clockwise_outline_on_their_edges()
    {
        // The steep first angle belongs to the first edge, x = 0; the last angle repeats on the rest.
        var outline = Outline(0, 0, 0, 2, 6, 2, 6, 0);
        var expected = new[] { new Point3d(0.5, 1, 1), new Point3d(5, 1, 1) };
        Assert.Equal(expected, Ridge(Skeleton(new Polyline(outline), Math.Atan(2), Math.PI / 4)));
        var c = new OBSOLETE_260429_StraightSkeleton();
        Gh.Set(c, 0, outline.ToPolylineCurve());
        Gh.Set(c, 1, Math.Atan(2), Math.PI / 4);
        Gh.Solve(c);
        Assert.Equal(expected, Ridge(Gh.Items(c, 0)));
    }

    [Fact]
    public void StraightSkeleton_L_shape_closes_the_narrow_arm_then_the_wide_one()
    {
        // The 2-wide arm's ridge ends at height 1 where the inner corner's bisector meets it; the
        // 3-wide rest, a 1 x 3 rectangle by then, closes at height 1.5.
        var roofs = Skeleton(Outline(0, 0, 6, 0, 6, 2, 3, 2, 3, 5, 0, 5), Math.PI / 4);
        Assert.Equal(6, roofs.Count);
        Assert.Equal(new[] { new Point3d(1.5, 1.5, 1.5), new Point3d(1.5, 3.5, 1.5), new Point3d(2, 1, 1), new Point3d(5, 1, 1) }, Ridge(roofs));
    }

    [Fact]
    public void StraightSkeleton_zero_angles_give_back_the_base()
    {
        var c = new StraightSkeleton();
        Gh.Set(c, 0, Outline(0, 0, 6, 0, 6, 2, 0, 2));
        Gh.Set(c, 1, 0.0);
        Gh.Solve(c);
        Assert.Equal(5, Assert.IsType<Polyline>(Assert.Single(Gh.Items(c, 0))).Count);
        Assert.Single(Gh.Messages(c, GH_RuntimeMessageLevel.Remark));
    }
}

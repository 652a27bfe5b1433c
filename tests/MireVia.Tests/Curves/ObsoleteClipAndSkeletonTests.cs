using MireVia.PluginGrasshopper.Components.Curves;
using Rhino.Geometry;

namespace MireVia.Tests;

public partial class CurvesTests
{
    [Fact]
    public void ObsoleteClipCurves_clips_a_curve_into_front_and_back_curves()
    {
        var c = new OBSOLETE_260429_ClipCurves();
        Gh.Set(c, 0, PolylinesTests.Outline(0, 0, 2, 0, 2, 2, 0, 2).ToPolylineCurve());
        Gh.Set(c, 1, new Plane(new Point3d(1, 0, 0), Vector3d.XAxis));
        Gh.Solve(c);
        Assert.Equal(1, Assert.IsType<PolylineCurve>(Assert.Single(Gh.Items(c, 0))).GetBoundingBox(true).Min.X, 6);
        Assert.Equal(1, Assert.IsType<PolylineCurve>(Assert.Single(Gh.Items(c, 1))).GetBoundingBox(true).Max.X, 6);
    }

    [Fact]
    public void ObsoleteStraightSkeleton_takes_a_curve_and_finds_the_rectangle_ridge()
    {
        var c = new OBSOLETE_260429_StraightSkeleton();
        Gh.Set(c, 0, PolylinesTests.Outline(0, 0, 0, 2, 6, 2, 6, 0).ToPolylineCurve());
        Gh.Set(c, 1, Math.PI / 4);
        Gh.Solve(c);
        Assert.Equal(new[] { new Point3d(1, 1, 1), new Point3d(5, 1, 1) }, PolylinesTests.Ridge(Gh.Items(c, 0)));
    }
}

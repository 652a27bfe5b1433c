using MireVia.PluginGrasshopper.Components.Curves;
using Rhino.Geometry;

namespace MireVia.Tests;

public partial class CurvesTests
{
    // Three lines end to end, the last one a gap away: within the tolerance all join into one
    // curve, beyond it the last one stays apart.
    [Theory]
    [InlineData(0.0, 1)]
    [InlineData(0.005, 1)]
    [InlineData(0.5, 2)]
    public void JoinCurvesAdvanced_joins_touching_lines_and_keeps_a_gap_apart(double gap, int joined)
    {
        var c = new JoinCurvesAdvanced();
        Gh.Set(c, 0, new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)), new LineCurve(new Point3d(1, 0, 0), new Point3d(2, 0, 0)),
            new LineCurve(new Point3d(2 + gap, 0, 0), new Point3d(3, 0, 0)));
        Gh.Set(c, 1, 0.01);
        Gh.Solve(c);
        Assert.Equal(joined, Gh.Items(c, 0).Count);
        var indices = Gh.Items(c, 1);
        Assert.Equal(joined == 1, indices[0]!.Equals(indices[2]));
    }

    // Lines end to end, the second one reversed, and one line apart: each index points at the
    // joined curve that holds that input, also when the input sits inside a longer curve.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void JoinCurvesAdvanced_indices_point_at_the_curve_that_holds_each_input(bool preserve)
    {
        var c = new JoinCurvesAdvanced();
        var lines = new[] { (0, 0, 1, 0), (2, 0, 1, 0), (2, 0, 3, 0), (3, 0, 4, 0), (0, 5, 1, 5) }
            .Select(l => new LineCurve(new Point3d(l.Item1, l.Item2, 0), new Point3d(l.Item3, l.Item4, 0))).ToArray();
        Gh.Set(c, 0, lines);
        Gh.Set(c, 2, preserve);
        Gh.Solve(c);
        var joined = Gh.Items(c, 0).Cast<Curve>().ToList();
        var indices = Gh.Items(c, 1).Cast<int>().ToList();
        for (int i = 0; i < lines.Length; i++)
            Assert.True(joined[indices[i]].ClosestPoint(lines[i].PointAtNormalizedLength(0.5), out _, 1e-9));
        if (!preserve) Assert.Equal([0, 0, 0, 0, 1], indices);
    }
}

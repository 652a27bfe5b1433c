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
}

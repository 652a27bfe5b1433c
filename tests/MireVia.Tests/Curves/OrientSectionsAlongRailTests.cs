using MireVia.PluginGrasshopper.Components.Curves;
using Rhino.Geometry;

namespace MireVia.Tests;

public partial class CurvesTests
{
    private static PolylineCurve XyPolyline(params double[] xy) =>
        new(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));

    /// <summary>Sections of a rectangle 2·halfWidth wide and 1 high, centred on the rail (SP = World XY).</summary>
    private static (List<Polyline> Sections, List<Plane> Planes, List<double> Params) OrientRectangle(Curve rail, double halfWidth)
    {
        var c = new OrientSectionsAlongRail();
        double w = halfWidth;
        Gh.Set(c, 0, XyPolyline(-w, 0, w, 0, w, 1, -w, 1, -w, 0));
        Gh.Set(c, 1, rail);
        Gh.Set(c, 2, Plane.WorldXY);
        Gh.Solve(c);
        return (Gh.Items(c, 0).Select(o => ((Curve)o!).TryGetPolyline(out Polyline p) ? p : null!).ToList(),
            Gh.Items(c, 1).Cast<Plane>().ToList(), Gh.Items(c, 2).Cast<double>().ToList());
    }

    private static bool Has(Polyline section, double x, double y, double z) => section.Any(p => p.DistanceTo(new Point3d(x, y, z)) < 1e-6);

    [Fact]
    public void OrientSectionsAlongRail_mitres_the_corner_of_an_L_rail_and_squares_its_ends()
    {
        var (sections, planes, ts) = OrientRectangle(XyPolyline(0, 0, 10, 0, 10, 10), 1);
        Assert.Equal(3, sections.Count);
        Assert.Equal(new[] { 0.0, 1.0, 2.0 }, ts);
        Assert.All(sections[0], p => Assert.Equal(0, p.X, 9));
        Assert.All(sections[2], p => Assert.Equal(10, p.Y, 9));
        // The corner section lies on the bisector plane x + y = 10, stretched to the mitre.
        Assert.All(sections[1], p => Assert.Equal(10, p.X + p.Y, 9));
        Assert.True(Has(sections[1], 11, -1, 0) && Has(sections[1], 9, 1, 1));
        Assert.Equal(0, planes[1].XAxis * new Vector3d(1, 1, 0), 9);
    }

    [Theory]
    [InlineData(false, 1, 2, 9.5)] // open U rail, short middle segment: inner vertices of the two corners merge
    [InlineData(true, 3, 0, 0.5)] // closed thin rectangle: also the last and first sections across the seam
    public void OrientSectionsAlongRail_merges_inner_vertices_that_pass_each_other_at_corners(bool closed, int a, int b, double x)
    {
        var rail = closed ? XyPolyline(0, 0, 10, 0, 10, 1, 0, 1, 0, 0) : XyPolyline(0, 0, 10, 0, 10, 1, 0, 1);
        var (sections, _, _) = OrientRectangle(rail, 2);
        // Without the pass the corner sections reach 2 past the rail and cross each other.
        foreach (int i in new[] { a, b })
            Assert.True(Has(sections[i], x, 0.5, 0) && Has(sections[i], x, 0.5, 1));
        Assert.Equal(closed ? 5 : 4, sections.Count);
        if (closed) Assert.Equal(sections[0], sections[4]);
    }

    [Fact]
    public void OrientSectionsAlongRail_keeps_the_ends_of_an_open_rail_apart_when_their_gap_equals_a_segment()
    {
        // The ends lie 1.5 apart, the length of the last segment; only the last corner trims the last section.
        var (sections, _, _) = OrientRectangle(XyPolyline(0, 0, 3, 0, 3, 3, 0, 3, 0, 1.5), 2);
        Assert.Equal(new[] { 10, 11.899, 11.899, 11.899, 9 }, sections.Select(s => Math.Round(s.Length, 3)));
    }

    [Fact]
    public void OrientSectionsAlongRail_closes_a_square_rail_with_a_copy_of_the_first_section()
    {
        var (sections, planes, ts) = OrientRectangle(XyPolyline(0, 0, 10, 0, 10, 10, 0, 10, 0, 0), 1);
        Assert.Equal(5, sections.Count);
        Assert.Equal(sections[0], sections[4]);
        Assert.Equal(planes[0], planes[4]);
        Assert.Equal(4.0, ts[4]);
        // The seam vertex is a corner too, so the first section is mitred.
        Assert.All(sections[0], p => Assert.Equal(p.X, p.Y, 9));
    }

    [Fact]
    public void OrientSectionsAlongRail_places_sections_along_a_sampled_arc()
    {
        var (sections, planes, ts) = OrientRectangle(new ArcCurve(new Arc(new Circle(10), Math.PI / 2)), 1);
        Assert.True(sections.Count >= 16);
        Assert.All(planes, p => Assert.Equal(10, p.Origin.DistanceTo(Point3d.Origin), 6));
        // Each section stands square to the arc: its plane's X axis points along the radius.
        Assert.All(planes, p => Assert.Equal(1, Math.Abs(p.XAxis * (p.Origin - Point3d.Origin) / 10), 6));
        Assert.Equal(ts.OrderBy(t => t), ts);
    }
}

// Stand-in for RhinoCommon's Rhino.Display.DisplayPipeline, the viewport renderer of the host.
// Nothing is drawn here: each call records what it was given, so a preview can be checked.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayPipeline
    {
        public List<(Polyline Polyline, Color Color)> DrawnPolylines { get; } = new();

        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color)
        {
            DrawnPolylines.Add((new Polyline(polyline), color));
        }
    }
}

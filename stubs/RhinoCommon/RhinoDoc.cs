// Stand-in for RhinoCommon's Rhino.RhinoDoc: Grasshopper's host program keeps the active model.
// Here no host sets one, so ActiveDoc stays null and callers use their fallback tolerances.
namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc? ActiveDoc { get; set; }

        public double ModelAbsoluteTolerance { get; set; } = 0.01;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
    }
}

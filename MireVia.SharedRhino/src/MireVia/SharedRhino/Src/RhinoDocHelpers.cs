using Rhino;

namespace MireVia.SharedRhino.Src
{
    /// <summary>
    /// Stateless helpers that bridge static geometry code to RhinoDoc.ActiveDoc.
    /// </summary>
    public static class RhinoDocHelpers
    {
        /// <summary>
        /// Returns the document absolute tolerance, or <paramref name="fallback"/> when no doc is active.
        /// </summary>
        public static double GetDocTolerance(double fallback = 0.01)
            => RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? fallback;

        /// <summary>
        /// Returns the document angle tolerance in radians, or <paramref name="fallback"/> when no doc is active.
        /// </summary>
        public static double GetDocAngleTolerance(double fallback = 0.01)
            => RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? fallback;
    }
}

// Stand-in for RhinoCommon's NurbsCurve.SetEndCondition and the end condition type nested in its
// NurbsCurve (Rhino3dm's NurbsCurve is sealed, so the type stands here beside it).
namespace Rhino.Geometry
{
    public enum NurbsCurveEndConditionType
    {
        Position,
        Tangency
    }

    public static class NurbsCurveEndConditions
    {
        extension(NurbsCurve curve)
        {
            /// <summary>
            /// Moves the end control point onto the point; Tangency also puts the next control point
            /// on the tangent line through it, at its former distance from the end.
            /// </summary>
            public bool SetEndCondition(bool bSetEnd, NurbsCurveEndConditionType continuity, Point3d point, Vector3d tangent)
            {
                var pts = curve.Points;
                int i = bSetEnd ? pts.Count - 1 : 0, j = bSetEnd ? pts.Count - 2 : 1;
                double reach = pts[i].Location.DistanceTo(pts[j].Location);
                if (!pts.SetPoint(i, point, pts.GetWeight(i))) return false;
                if (continuity != NurbsCurveEndConditionType.Tangency || pts.Count < 3) return true;
                tangent.Unitize();
                return pts.SetPoint(j, bSetEnd ? point - tangent * reach : point + tangent * reach, pts.GetWeight(j));
            }
        }
    }
}

using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace MireVia.PluginGrasshopper.Components.Curves
{
    public partial class OrientSectionsAlongRail
    {
        /// <summary>
        /// At a sharp corner the inner vertices of two neighbouring polyline sections can pass each
        /// other along the rail segment between them, so the sections overlap. Such vertex pairs
        /// are merged onto the line where the two section planes meet, which trims both sections
        /// there without leaving a gap. Neighbours are consecutive sections, and the last and first
        /// ones on a closed rail.
        /// </summary>
        private static void ResolveLocalCollisions(List<Curve> sections, List<Plane> planes, bool isClosed, double tol)
        {
            int n = sections.Count;
            for (int i = 0; i < (isClosed && n > 2 ? n : n - 1); i++)
            {
                int j = (i + 1) % n;
                if (!(sections[i] is PolylineCurve a) || !(sections[j] is PolylineCurve b) || a.PointCount != b.PointCount) continue;

                Vector3d along = planes[j].Origin - planes[i].Origin;
                // Parallel planes (a straight run) never cross.
                if (!along.Unitize() || !Intersection.PlanePlane(planes[i], planes[j], out Line meet)) continue;

                for (int k = 0; k < a.PointCount; k++)
                {
                    Point3d pa = a.Point(k), pb = b.Point(k);
                    // The vertices have passed each other when the first section's one lies
                    // farther along the segment than the second's.
                    if ((pa - planes[i].Origin) * along < (pb - planes[i].Origin) * along - tol) continue;
                    Point3d merged = meet.ClosestPoint(0.5 * (pa + pb), false);
                    a.SetPoint(k, merged);
                    b.SetPoint(k, merged);
                }
            }
        }
    }
}

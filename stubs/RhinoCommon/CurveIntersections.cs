// Stand-in for RhinoCommon's Rhino.Geometry.Intersect.CurveIntersections: the list of
// Rhino3dm IntersectionEvents that a curve intersection returns.
using System.Collections;
using System.Reflection;

namespace Rhino.Geometry.Intersect
{
    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> _events;

        internal CurveIntersections(IEnumerable<IntersectionEvent> events) { _events = events.ToList(); }

        public int Count => _events.Count;
        public IntersectionEvent this[int index] => _events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => _events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Rhino3dm's IntersectionEvent has no public setters: its fields are filled as openNURBS
        /// does (type 1 a point, 2 an overlap; A/B the points on each curve, a/b their parameters).
        /// </summary>
        internal static IntersectionEvent Point(Point3d pointA, double parameterA, Point3d pointB, double parameterB)
            => Make(1, pointA, pointA, pointB, pointB, parameterA, parameterA, parameterB, parameterB);

        internal static IntersectionEvent Overlap(Point3d a0, Point3d a1, Interval onA, Point3d b0, Point3d b1, Interval onB)
            => Make(2, a0, a1, b0, b1, onA.T0, onA.T1, onB.T0, onB.T1);

        private static IntersectionEvent Make(int type, Point3d a0, Point3d a1, Point3d b0, Point3d b1, double ta0, double ta1, double tb0, double tb1)
        {
            var e = new IntersectionEvent();
            void Set(string name, object value) => typeof(IntersectionEvent).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(e, value);
            Set("m_type", type);
            Set("m_A0", a0); Set("m_A1", a1); Set("m_B0", b0); Set("m_B1", b1);
            Set("m_a0", ta0); Set("m_a1", ta1); Set("m_b0", tb0); Set("m_b1", tb1);
            return e;
        }
    }
}

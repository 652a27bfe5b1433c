// Stand-in for RhinoCommon's planar curve Booleans: Curve.CreateBooleanUnion,
// Curve.CreateBooleanRegions and their result type Rhino.Geometry.CurveBooleanRegions. The curves
// are taken in a plane as polylines (exactly, or through CurveSampling within the tolerance) and
// NetTopologySuite does the planar work: the union of the areas, or the faces of the arrangement.
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Polygonize;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;
using NtsPolygon = NetTopologySuite.Geometries.Polygon;

namespace Rhino.Geometry
{
    public class CurveBooleanRegions
    {
        private readonly List<Curve[]> _regions;

        internal CurveBooleanRegions(List<Curve[]> regions) { _regions = regions; }

        public int RegionCount => _regions.Count;

        /// <summary>The outer boundary of region regionIndex, then its holes.</summary>
        public Curve[] RegionCurves(int regionIndex) => _regions[regionIndex];
    }

    public static class CurveBooleans
    {
        private static readonly GeometryFactory Factory = new();

        extension(Curve)
        {
            /// <summary>Outlines (outer, then holes) of the union of the closed curves' areas, in the first curve's plane.</summary>
            public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
            {
                var list = curves.ToList();
                if (list.Count == 0 || !list[0].TryGetPlane(out Plane plane, tolerance)) return Array.Empty<Curve>();
                var areas = list.Where(c => c.IsClosed).Select(c => Coords(c, plane, tolerance)).Where(r => r.Length > 3)
                    .Select(r => Factory.CreatePolygon(r).Buffer(0)).ToList();
                return Regions(Factory.BuildGeometry(areas).Union(), plane, tolerance).SelectMany(r => r).ToArray();
            }

            /// <summary>The faces the curves enclose in the plane; combineRegions merges faces that touch.</summary>
            public static CurveBooleanRegions CreateBooleanRegions(IEnumerable<Curve> curves, Plane plane, bool combineRegions, double tolerance)
            {
                var lines = curves.Select(c => (NtsGeometry)Factory.CreateLineString(Coords(c, plane, tolerance))).ToList();
                var polygonizer = new Polygonizer();
                polygonizer.Add(Factory.BuildGeometry(lines).Union()); // the union nodes the linework at every crossing
                NtsGeometry faces = Factory.BuildGeometry(polygonizer.GetPolygons());
                if (combineRegions) faces = faces.Union();
                return new CurveBooleanRegions(Regions(faces, plane, tolerance).ToList());
            }
        }

        private static Coordinate[] Coords(Curve curve, Plane plane, double tolerance)
        {
            return CurveSampling.Sample(curve, curve.Domain, tolerance).P.Select(p => PlanarRegions.ToPlane(plane, p)).ToArray();
        }

        /// <summary>Each polygon of some area (slivers under the tolerance dropped) as its rings in 3d.</summary>
        private static IEnumerable<Curve[]> Regions(NtsGeometry geometry, Plane plane, double tolerance)
        {
            return Enumerable.Range(0, geometry.NumGeometries).Select(geometry.GetGeometryN).OfType<NtsPolygon>()
                .Where(p => p.Area > tolerance * tolerance)
                .Select(p => new[] { p.ExteriorRing }.Concat(p.InteriorRings).Select((r, i) => Ring(r.Coordinates, i == 0, plane)).ToArray());
        }

        /// <summary>Outer boundaries run counter-clockwise in the plane, holes clockwise.</summary>
        private static Curve Ring(Coordinate[] ring, bool outer, Plane plane)
        {
            if (Orientation.IsCCW(ring) != outer) ring = ring.Reverse().ToArray();
            return new PolylineCurve(ring.Select(c => plane.PointAt(c.X, c.Y)));
        }
    }
}

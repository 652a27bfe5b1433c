/*
 * Reorients planes while keeping their origin. LevelToGround keeps a plane's normal but turns its
 * X axis to lie level with a ground plane. SnapToPrimaryAxis replaces a plane's frame with the
 * reference frame whose normal lies closest to it. Both fall back to world XY when the given
 * ground or reference plane is invalid.
 */
namespace MireVia.SharedRhino.Src
{
    using Rhino.Geometry;

    public static class PlaneHelpers
    {
        public static Plane LevelToGround(Plane plane, Plane ground, double tolerance)
        {
            if (!ground.IsValid) ground = Plane.WorldXY;

            // The ground normal crossed with the plane normal lies in the plane and parallel to
            // the ground; it vanishes when the planes are parallel, which the fallbacks handle.
            Vector3d xAxis = Vector3d.CrossProduct(ground.Normal, plane.Normal);
            if (!xAxis.Unitize() || xAxis.IsTiny(tolerance))
            {
                xAxis = ground.XAxis;
                // Vector3d.Multiply of two vectors is their dot product, so this projects the
                // ground X axis into the plane.
                xAxis -= Vector3d.Multiply(xAxis, plane.Normal) * plane.Normal;
                if (!xAxis.Unitize() || xAxis.IsTiny(tolerance))
                {
                    xAxis = ground.YAxis;
                    xAxis -= Vector3d.Multiply(xAxis, plane.Normal) * plane.Normal;
                    if (!xAxis.Unitize() || xAxis.IsTiny(tolerance))
                        xAxis = plane.XAxis;
                }
            }
            Vector3d yAxis = Vector3d.CrossProduct(plane.Normal, xAxis);
            if (!yAxis.Unitize() || yAxis.IsTiny(tolerance))
            {
                yAxis = Vector3d.CrossProduct(plane.Normal, ground.YAxis);
            }
            if (!yAxis.Unitize() || yAxis.IsTiny(tolerance))
            {
                yAxis = plane.YAxis;
            }
            // Their cross product, X × (N × X), gives back the original normal, so the plane is not
            // flipped.
            return new Plane(plane.Origin, xAxis, yAxis);
        }

        public static Plane SnapToPrimaryAxis(Plane p, Plane reference = default)
        {
            if (!p.IsValid) return p;
            if (!reference.IsValid) reference = Plane.WorldXY;
            Vector3d n = p.Normal; if (!n.Unitize()) return p;

            double dotx = System.Math.Abs(Vector3d.Multiply(n, reference.XAxis));
            double doty = System.Math.Abs(Vector3d.Multiply(n, reference.YAxis));
            double dotz = System.Math.Abs(Vector3d.Multiply(n, reference.Normal));
            Vector3d x, y, normal;
            // Ties go to X, then Y; each branch lists axes in cyclic order so x × y equals the
            // chosen axis, e.g. Y × Z = X.
            if (dotx >= doty && dotx >= dotz) { x = reference.YAxis; y = reference.Normal; normal = reference.XAxis; }
            else if (doty >= dotx && doty >= dotz) { x = reference.Normal; y = reference.XAxis; normal = reference.YAxis; }
            else { x = reference.XAxis; y = reference.YAxis; normal = reference.Normal; }

            Plane snapped = new Plane(p.Origin, x, y);
            // Negating X reverses x × y. For n = (0.2, 0.1, -0.97) against world XY, the Z frame
            // wins with normal (0,0,1); the dot is negative, so the result faces (0,0,-1).
            if (Vector3d.Multiply(n, normal) < 0.0) snapped = new Plane(snapped.Origin, -snapped.XAxis, snapped.YAxis); // flip normal if needed
            return snapped;
        }
    }
}

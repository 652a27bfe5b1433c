namespace MireVia.SharedRhino.Src
{
    using Rhino.Geometry;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Helpers for curve operations such as tangent extraction,
    /// orthogonal cross products, segmentation, and safe domain trimming.
    /// </summary>
    public static class CurveHelpers
    {
        /// <summary>
        /// Returns a safe unit tangent at the start of a curve.
        /// Falls back to chord or X axis if tangent is degenerate.
        /// </summary>
        public static Vector3d SafeTangentAtStart(Curve c)
        {
            // TangentAt can throw on some curves, so the chord from start to end stands in; a
            // closed curve gives a zero chord and drops through to the X axis.
            Vector3d t;
            try { t = c.TangentAt(c.Domain.Min); }
            catch { t = (c.PointAtEnd - c.PointAtStart); }
            // A zero tangent at a cusp or collapsed start is replaced by the chord, then by world
            // X, so the result is always unit length.
            if (t.IsTiny()) t = (c.PointAtEnd - c.PointAtStart);
            if (t.IsTiny()) t = Vector3d.XAxis;
            t.Unitize();
            return t;
        }

        /// <summary>
        /// Returns a safe unit tangent at the end of a curve.
        /// Falls back to chord or X axis if tangent is degenerate.
        /// </summary>
        public static Vector3d SafeTangentAtEnd(Curve c)
        {
            Vector3d t;
            // Same fallback order as the start tangent: the chord, then world X for a closed or
            // zero-length curve.
            try { t = c.TangentAt(c.Domain.Max); }
            catch { t = (c.PointAtEnd - c.PointAtStart); }
            if (t.IsTiny()) t = (c.PointAtEnd - c.PointAtStart);
            if (t.IsTiny()) t = Vector3d.XAxis;
            t.Unitize();
            return t;
        }

        /// <summary>
        /// Returns a unit vector perpendicular to the provided directions.
        /// Tries a × b, then b × a, then falls back to world XAxis.
        /// </summary>
        public static Vector3d CrossOrtho(Vector3d a, Vector3d b)
        {
            Vector3d v = Vector3d.CrossProduct(a, b);
            // b × a is only the negation of a × b, so it is tiny whenever the first one was; for
            // parallel or zero inputs the X axis is what ends up returned.
            if (v.IsTiny()) v = Vector3d.CrossProduct(b, a);
            if (v.IsTiny()) v = Vector3d.XAxis;
            v.Unitize();
            return v;
        }

        /// <summary>
        /// Breaks a curve into discrete segments: PolyCurve, NurbsCurve,
        /// PolylineCurve, or converts to polyline segments. Returns a
        /// duplicate of the curve itself if no segmentation possible.
        /// </summary>
        public static List<Curve> GetSegments(Curve? crv)
        {
            var list = new List<Curve>();
            if (crv is null) return list;

            // PolyCurve is checked before the other types so its own segment split is used; the
            // order of these type tests decides which split applies.
            if (crv is PolyCurve pc)
            {
                var segs = pc.DuplicateSegments();
                if (segs is { Length: > 0 }) list.AddRange(segs);
            }
            else if (crv is NurbsCurve nc)
            {
                var segs = nc.DuplicateSegments();
                if (segs is { Length: > 0 }) list.AddRange(segs);
            }
            else if (crv is PolylineCurve plc)
            {
                var segs = plc.DuplicateSegments();
                if (segs is { Length: > 0 }) list.AddRange(segs);
            }
            else if (crv.TryGetPolyline(out var pl))
            {
                // Any curve that reads as a polyline becomes one LineCurve per edge, for example a
                // 4-point polyline gives 3 lines.
                var segments = pl.GetSegments();
                if (segments != null && segments.Length > 0)
                    list.AddRange(segments.Select(l => new LineCurve(l)));
            }
            else
            {
                // Atomic curve (e.g., arc, surface iso). Don’t duplicate extremely; duplicate once.
                list.Add(crv.DuplicateCurve());
            }
            // The list is empty only for null input; a type-specific split that returns no
            // segments gives the duplicate of the curve.
            if (list.Count == 0) list.Add(crv.DuplicateCurve());
            return list;
        }

        /// <summary>
        /// Safely trims a curve to a sub‑interval. If the interval is
        /// degenerate or trim fails, returns a duplicate of the curve.
        /// Tolerance controls the minimum sub‑curve length to trim.
        /// </summary>
        public static Curve? SafeTrim(Curve? c, Interval sub, double tolerance)
        {
            if (c == null) return null;
            Interval dom = c.Domain;
            // Both ends are clamped into the domain first, so an interval that runs past the curve
            // is cut down rather than rejected.
            double t0 = Math.Max(dom.Min, Math.Min(dom.Max, sub.T0));
            double t1 = Math.Max(dom.Min, Math.Min(dom.Max, sub.T1));
            if (t1 < t0)
            {
                // swap to ensure increasing order
                (t0, t1) = (t1, t0);
            }
            // A piece shorter than a tenth of the tolerance, for example 0.001 when the tolerance
            // is 0.01, returns the whole curve rather than a tiny sliver.
            if (c.GetLength(new Interval(t0, t1)) <= tolerance * 0.1) return c.DuplicateCurve();
            try
            {
                var res = c.Trim(t0, t1);
                // Trim may return null, so the caller still gets a fresh copy and never the input
                // instance.
                return res ?? c.DuplicateCurve();
            }
            catch
            {
                return c.DuplicateCurve();
            }
        }
    }
}

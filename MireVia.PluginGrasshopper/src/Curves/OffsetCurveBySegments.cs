/*
 * Offsets each segment of one curve by its own start and end distances and rejoins the results
 * into a single curve plus a list of pieces. SolveInstance splits the curve, broadcasts the
 * distance and flag lists over the segments, and rebuilds each moved segment so its ends sit at
 * the offset points. It then hands the built list to ConnectSegments, which walks neighbouring
 * pairs in order, trims them at a crossing chosen by TrimAtBestJunction or inserts a blend, and
 * joins everything. One plane normal sets the offset side for all segments.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;
using MireVia.Shared.Src;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Curves
{
    public class OffsetCurveBySegments : DiversComponent
    {
        public OffsetCurveBySegments() : base("Offset Curve By Segments", "OffsetSegs",
            "Offsets each segment of a curve independently using per-segment start/end distances, then reconnects all segments into a single result curve.",
            "Curves") { }

        public override Guid ComponentGuid => new Guid("3a7f2e1d-9c4b-4f8a-b3d6-5e0c1f2a8b7d");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "Crv", "Input curve to offset by segments.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Distance Start", "DS", "Per-segment offset distances at segment starts.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Distance End", "DE", "Per-segment offset distances at segment ends.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Offset Segment", "OS", "Per-segment flag: if true, the whole segment is offset (default false).", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Plane", "P", "Reference plane for offset direction. If omitted, the curve plane is used; if unavailable, WorldXY is used.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance. If omitted, document absolute tolerance is used.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angle Tolerance", "AT", "Angle tolerance in radians for offsets. If omitted, document angle tolerance is used.", GH_ParamAccess.item);

            // All inputs after the curve are optional. A missing distance list falls back to the
            // other one, missing flags mean false, and a missing plane or tolerance is filled in
            // by SolveInstance.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Result", "R", "The joined result curve.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Pieces", "P", "Individual offset/connected segment pieces.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve inputCurve = null;
            List<double> distStartList = new List<double>();
            List<double> distEndList = new List<double>();
            List<bool> offsetFlags = new List<bool>();
            Plane referencePlane = Plane.Unset;
            Vector3d normalOverride = Vector3d.Unset;
            double tol = RhinoDocHelpers.GetDocTolerance(0.01);
            double angleTol = RhinoDocHelpers.GetDocAngleTolerance(0.01);

            if (!DA.GetData(0, ref inputCurve)) return;
            DA.GetDataList(1, distStartList);
            DA.GetDataList(2, distEndList);
            DA.GetDataList(3, offsetFlags);
            DA.GetData(4, ref referencePlane);
            if (!DA.GetData(5, ref tol)) tol = RhinoDocHelpers.GetDocTolerance(0.01);
            if (!DA.GetData(6, ref angleTol)) angleTol = RhinoDocHelpers.GetDocAngleTolerance(0.01);

            List<Curve> outPieces = new List<Curve>();
            // Outputs are set to the untouched curve and an empty piece list before validation, so
            // the early returns below still leave a value on each output; the final SetData calls
            // overwrite them.
            DA.SetData(0, inputCurve);
            DA.SetDataList(1, outPieces);

            if (inputCurve == null || !inputCurve.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid input curve.");
                return;
            }

            List<Curve> segments = CurveHelpers.GetSegments(inputCurve);
            if (segments.Count == 0) return;

            bool isClosed = inputCurve.IsClosed;

            // The plane is taken in this order: the input plane, then the plane the curve lies in,
            // then WorldXY. Only its normal is used, and a degenerate normal falls back to world
            // Z.
            if (!referencePlane.IsValid)
            {
                if (!inputCurve.TryGetPlane(out referencePlane))
                    referencePlane = Plane.WorldXY;
            }

            normalOverride = referencePlane.Normal;
            if (!normalOverride.IsValid || normalOverride.IsTiny())
                normalOverride = Vector3d.ZAxis;
            normalOverride.Unitize();

            int count = segments.Count;
            int distCount = distStartList.Count;
            int distEndCount = distEndList.Count;

            // No distances provided — just join segments as-is
            if (distCount == 0 && distEndCount == 0)
            {
                // With neither distance list given, the input curve and its raw segments pass
                // straight through and no joining is attempted.
                DA.SetData(0, inputCurve);
                DA.SetDataList(1, segments);
                return;
            }

            // Pre-compute per-segment values
            List<double> startVals = new List<double>(count);
            List<double> endVals = new List<double>(count);
            for (int i = 0; i < count; i++)
            {
                // The end list is the fallback for starts and the start list is the fallback for
                // ends, so a single list drives both ends: DS = [2] with DE empty gives 2 at the
                // start and end of every segment.
                startVals.Add(GetVal(i, distStartList, distEndList));
                endVals.Add(GetVal(i, distEndList, distStartList));
            }

            List<bool> offsetWholeFlags = new List<bool>(count);
            int flagCount = offsetFlags.Count;
            for (int i = 0; i < count; i++)
            {
                // Flags broadcast like distances: none given means false for all, and a short list
                // repeats its last value, so [true] offsets every segment whole.
                if (flagCount == 0) offsetWholeFlags.Add(false);
                else if (i < flagCount) offsetWholeFlags.Add(offsetFlags[i]);
                else offsetWholeFlags.Add(offsetFlags[flagCount - 1]);
            }

            // Process each segment: offset/extend/modify endpoints
            List<Curve> builtSegs = new List<Curve>(count);
            for (int i = 0; i < count; i++)
            {
                double ds = startVals[i];
                double de = endVals[i];

                // A segment with zero offset at both ends is kept as the original object and is
                // only trimmed and joined later.
                if (ds == 0.0 && de == 0.0)
                {
                    builtSegs.Add(segments[i]);
                    continue;
                }

                Curve offsetSource;
                // The source is rebuilt as a simpler shape: a line through the endpoints, an arc
                // through the start, the length midpoint and the end, or otherwise a NURBS rebuild
                // of the same degree with degree + 1 points and preserved end tangents.
                if (segments[i].IsLinear())
                    offsetSource = new LineCurve(segments[i].PointAtStart, segments[i].PointAtEnd);
                else if (segments[i].IsArc())
                    offsetSource = new ArcCurve(new Arc(segments[i].PointAtStart,
                        segments[i].PointAtNormalizedLength(0.5), segments[i].PointAtEnd));
                else
                    offsetSource = segments[i].Rebuild(segments[i].Degree + 1, segments[i].Degree, true);

                Vector3d tanS = CurveHelpers.SafeTangentAtStart(offsetSource);
                Vector3d tanE = CurveHelpers.SafeTangentAtEnd(offsetSource);
                Vector3d normal = normalOverride;

                // Each end gets its own direction from its own tangent and the shared normal. A
                // negative distance flips that direction, so the two ends can move by different
                // amounts and even to opposite sides.
                Vector3d vecS = CurveHelpers.CrossOrtho(tanS, normal);
                Vector3d vecE = CurveHelpers.CrossOrtho(tanE, normal);
                if (ds < 0) vecS = -vecS;
                if (de < 0) vecE = -vecE;

                // Example: ds = 2 and de = -3 put the new start 2 units along vecS and the new end
                // 3 units along the flipped vecE.
                Point3d ptS = offsetSource.PointAtStart + vecS * Math.Abs(ds);
                Point3d ptE = offsetSource.PointAtEnd + vecE * Math.Abs(de);

                Curve adjSource = offsetSource;
                if (offsetWholeFlags[i])
                {
                    // A whole-segment offset first offsets the curve by the mean distance, and its
                    // ends are still pulled to ptS and ptE afterwards: ds = 2 and de = 4 give an
                    // offset of 3 whose ends are then set at 2 and 4. The side point lies at least
                    // 10 * tol away, so Offset still gets a side when the mean is zero.
                    double distOff = 0.5 * (ds + de);
                    Point3d offCenter = offsetSource.PointAtStart + CurveHelpers.CrossOrtho(tanS, normal) * (distOff < 0 ? -1.0 : 1.0) * Math.Max(Math.Abs(distOff), 10.0 * tol);
                    Curve[] offsetCurves = null;
                    try
                    {
                        offsetCurves = offsetSource.Offset(offCenter, normal, Math.Abs(distOff),
                            tol, angleTol, true, CurveOffsetCornerStyle.None, CurveOffsetEndStyle.None);
                    }
                    catch { offsetCurves = null; }
                    // When Offset throws or yields no usable curve, an unmoved copy of the source
                    // is used and only the end adjustment takes effect.
                    adjSource = PickBestOffset(offsetSource, offsetCurves) ?? offsetSource.DuplicateCurve();
                }

                var adjustedSeg = AdjustCurveEnds(adjSource, ptS, tanS, ptE, tanE,
                    NurbsCurveEndConditionType.Position) ?? adjSource.DuplicateCurve();

                builtSegs.Add(adjustedSeg);
            }

            // Connect segments
            Curve result = inputCurve;
            // The lambdas pass ConnectSegments the absolute end offset of segment i and the
            // absolute start offset of segment j. These size the extension used when two
            // neighbours do not cross.
            ConnectSegments(count, builtSegs, isClosed, normalOverride,
                (i) => Math.Abs(endVals[i]), (i) => Math.Abs(startVals[i]),
                tol, angleTol, outPieces, ref result);

            // Output
            DA.SetData(0, result);
            DA.SetDataList(1, outPieces);
        }

        // Item accessor with broadcast support (last value repeated)
        private double GetVal(int i, List<double> primary, List<double> secondary)
        {
            // Example with primary [1, 2] and secondary [5, 6, 7]: i = 1 gives 2, i = 2 gives 7
            // from the secondary list, and i = 3 repeats the primary's last value 2. With both
            // lists empty the result is 0.
            int pCount = primary?.Count ?? 0;
            int sCount = secondary?.Count ?? 0;
            if (pCount > 0) return i < pCount ? primary[i] : (sCount > 0 && i < sCount ? secondary[i] : primary[pCount - 1]);
            if (sCount > 0) return i < sCount ? secondary[i] : secondary[sCount - 1];
            return 0.0;
        }

        #region Connection Logic

        /// <summary>
        /// Joins each segment to the next by trimming at an intersection, or by extending both and
        /// trimming, or else by inserting a position blend. Only for closed input is the last
        /// segment also joined to the first.
        /// </summary>
        private void ConnectSegments(int count, List<Curve> builtSegs, bool isClosedInput, Vector3d normal,
            Func<int, double> endMag, Func<int, double> startMag, double tolerance, double angleTol,
            List<Curve> outPieces, ref Curve result)
        {
            // segs is a new list over the same curve objects. Entries are replaced as pairs are
            // trimmed, so when the pair (i, i+1) is handled, segment i already carries the start
            // trim from the previous pair.
            List<Curve> segs = new List<Curve>(builtSegs);
            int n = segs.Count;
            List<Tuple<int, Curve>> extras = new List<Tuple<int, Curve>>();

            for (int i = 0; i < (isClosedInput ? n : n - 1); i++)
            {
                int j = (i + 1) % n;
                Curve curA = segs[i];
                Curve curB = segs[j];
                if (curA == null || curB == null) continue;

                // Both domains are reset to [0, 1] so that intersection parameters are comparable
                // in TrimAtBestJunction, where 1 is the end of A and 0 the start of B. The reset
                // changes the curve objects themselves.
                curA.Domain = new Interval(0, 1);
                curB.Domain = new Interval(0, 1);

                var xEvents = Intersection.CurveCurve(curA, curB, tolerance, tolerance);
                if (xEvents != null && xEvents.Count > 0)
                {
                    TrimAtBestJunction(ref segs, i, j, curA, curB, xEvents, tolerance);
                }
                else
                {
                    // The extension covers the larger of the two offsets at this junction plus 100
                    // * tol. An end offset of 3 and a start offset of 5 with tol 0.01 extend both
                    // curves by 6.
                    double ext = Math.Max(endMag(i), startMag(j)) + 100 * tolerance;
                    ext = Math.Max(ext, tolerance);
                    Curve extA = curA.Extend(CurveEnd.End, ext, CurveExtensionStyle.Smooth) ?? curA;
                    Curve extB = curB.Extend(CurveEnd.Start, ext, CurveExtensionStyle.Smooth) ?? curB;

                    extA.Domain = new Interval(0, 1);
                    extB.Domain = new Interval(0, 1);

                    var xExt = Intersection.CurveCurve(extA, extB, tolerance, tolerance);
                    if (xExt != null && xExt.Count > 0)
                    {
                        TrimAtBestJunction(ref segs, i, j, extA, extB, xExt, tolerance);
                    }
                    else
                    {
                        // If there is still no crossing after extension, a position-only blend
                        // bridges the unextended curves and is kept beside segment i.
                        var blend = Curve.CreateBlendCurve(curA, curB, BlendContinuity.Position);
                        if (blend != null && blend.IsValid)
                            extras.Add(Tuple.Create(i, blend));
                    }
                }
            }

            var pieces = new List<Curve>();
            // Pieces follow segment order, with each blend placed right after the segment it
            // starts from.
            for (int i = 0; i < n; i++)
            {
                if (segs[i] != null) pieces.Add(segs[i]);
                foreach (var e in extras)
                    if (e.Item1 == i && e.Item2 != null) pieces.Add(e.Item2);
            }

            outPieces.AddRange(pieces);

            // If joining yields several curves, the longest is taken as the result and the others
            // appear only in Pieces.
            var joined = Curve.JoinCurves(pieces, tolerance);
            if (joined != null && joined.Length > 0)
            {
                Curve longest = null;
                double bestLen = double.MinValue;
                foreach (var c in joined)
                {
                    double L = c.GetLength();
                    if (L > bestLen) { bestLen = L; longest = c; }
                }
                result = longest;
            }
            else
            {
                // When JoinCurves gives nothing, the pieces are appended into one PolyCurve, with
                // nested PolyCurves flattened, and MakeClosed is tried within tolerance. An
                // invalid result leaves the input curve as the output.
                var poly = new PolyCurve();
                foreach (var c in pieces)
                {
                    if (c == null) continue;
                    if (c is PolyCurve pc)
                        foreach (var seg in pc.DuplicateSegments()) poly.Append(seg);
                    else poly.Append(c);
                }
                poly.MakeClosed(tolerance);
                if (poly.IsValid) result = poly;
            }
        }

        private void TrimAtBestJunction(ref List<Curve> processed, int i, int j,
            Curve a, Curve b, CurveIntersections xEvents, double tolerance)
        {
            double bestScore = double.MaxValue;
            // These defaults keep the whole of A and B when there is no point event, for instance
            // when every event is an overlap.
            double bestA = 1.0, bestB = 0.0;

            foreach (var ev in xEvents)
            {
                if (!ev.IsPoint) continue;
                double pa = ev.ParameterA;
                double pb = ev.ParameterB;
                // The score adds the event's distance from the end of A to its distance from the
                // start of B: events (0.9, 0.2) and (0.4, 0.05) score 0.3 and 0.65, so the first
                // one wins.
                double score = Math.Abs(1.0 - pa) + Math.Abs(pb);
                if (score < bestScore)
                {
                    bestScore = score;
                    bestA = pa;
                    bestB = pb;
                }
            }

            // A keeps its part up to the junction and B keeps its part after it. A failed trim
            // leaves that list entry unchanged.
            Curve tA = CurveHelpers.SafeTrim(a, new Interval(a.Domain.Min, bestA), tolerance);
            Curve tB = CurveHelpers.SafeTrim(b, new Interval(bestB, b.Domain.Max), tolerance);
            if (tA != null) processed[i] = tA;
            if (tB != null) processed[j] = tB;
        }

        private Curve PickBestOffset(Curve source, Curve[] candidates)
        {
            if (candidates == null || candidates.Length == 0) return null;
            if (candidates.Length == 1) return candidates[0];

            // With several offset results, the one whose mid-domain point is closest to the
            // source's mid-domain point wins.
            double t0 = 0.5 * (source.Domain.Min + source.Domain.Max);
            Point3d srcMid = source.PointAt(t0);

            double bestD = double.MaxValue;
            Curve best = null;
            foreach (var c in candidates)
            {
                if (c == null) continue;
                double tc = 0.5 * (c.Domain.Min + c.Domain.Max);
                double d = srcMid.DistanceTo(c.PointAt(tc));
                if (d < bestD) { bestD = d; best = c; }
            }
            return best != null ? best : candidates[0];
        }

        private Curve AdjustCurveEnds(Curve crv, Point3d pntStart, Vector3d vecStart,
            Point3d pntEnd, Vector3d vecEnd, NurbsCurveEndConditionType endCondition)
        {
            if (crv == null) return null;
            var nc = crv.ToNurbsCurve();
            // Near-linear curves, tested at 0.01, always get a position-only condition; other
            // curves get the requested condition.
            NurbsCurveEndConditionType cond = nc.IsLinear(0.01) ?
                NurbsCurveEndConditionType.Position : endCondition;

            if (pntStart.IsValid)
            {
                Vector3d tgS = vecStart;
                if (!tgS.IsValid || tgS.IsTiny()) tgS = CurveHelpers.SafeTangentAtStart(crv);
                tgS.Unitize();
                // false sets the start and true sets the end. The edited NURBS copy is returned,
                // not crv.
                nc.SetEndCondition(false, cond, pntStart, tgS);
            }
            if (pntEnd.IsValid)
            {
                Vector3d tgE = vecEnd;
                if (!tgE.IsValid || tgE.IsTiny()) tgE = CurveHelpers.SafeTangentAtEnd(crv);
                tgE.Unitize();
                nc.SetEndCondition(true, cond, pntEnd, tgE);
            }
            return nc;
        }
        #endregion
    }
}

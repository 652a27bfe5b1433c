using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.DocObjects;
using Rhino.Geometry;
using Grasshopper.Kernel.Data;
using Rhino.Geometry.Intersect;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Curves
{
    [Obsolete("This component is obsolete.", false)]
    public class OBSOLETE_260429_StraightSkeleton()
        : DiversComponent("StraightSkeletonAlgorithm", "StrSkel", "The straight skeleton of a polygon is defined by a continuous shrinking process in which the edges of the polygon are moved inwards parallel to themselves at a constant speed. ", "Geometry")
    {
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        public override Guid ComponentGuid => new("45889b39-274e-4e68-b3f2-47e613900273");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Base Polyline", "B", "Closed base polyline (XY plane assumed).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angles", "A", "Per-edge angles (radians). If fewer than segments are provided, the last value is reused.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Tolerance", "T", "Geometric tolerance used for collapsing segments and intersections. If omitted, the Rhino document tolerance is used.", GH_ParamAccess.item);
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Roof Polylines", "P", "Offset history polylines (one per segment).", GH_ParamAccess.list);
            pManager.AddGenericParameter("Roof Contours", "C", "Polyline segments per time step as a data tree.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Input parameters
            Curve baseInputCurve = null;
            List<double> angles = new();
            double tolerance = 0.01; // Default tolerance

            if (!DA.GetData(0, ref baseInputCurve)) return;
            if (!DA.GetDataList(1, angles) || angles.Count == 0) return;
            // An explicit tolerance input overrides the document tolerance, which is used only
            // when input T is not provided.
            if (!DA.GetData(2, ref tolerance)) tolerance = RhinoDocHelpers.GetDocTolerance(0.01);

            Polyline basePolyline;
            if (baseInputCurve is null || !baseInputCurve.TryGetPolyline(out basePolyline))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input curve must be convertible to a polyline.");
                return;
            }
            if (!basePolyline.IsValid || basePolyline.Count < 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Polyline is invalid or has fewer than 3 vertices.");
                return;
            }

            // If the polyline is not closed, close it if endpoints are within tolerance
            if (!basePolyline.IsClosed)
            {
                // To format like the GH "close curve" function, first and last points have to be within tolerance
                bool areFirstLastWithinTolerance = basePolyline.First.DistanceTo(basePolyline.Last) <= tolerance;

                if (areFirstLastWithinTolerance)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Base polyline is not closed; it will be closed automatically.");
                    basePolyline.Add(basePolyline.First);
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Polyline endpoints are too far apart to close within the given tolerance.");
                    return;
                }
            }

            // Prepare output tree for roof contour lines
            DataTree<Polyline> roofContourTree = new();

            // If all angles are zero, return straight copy and guide lines
            if (angles.All(a => Math.Abs(a) < tolerance))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "All angles are 0. The straight skeleton cannot move; set at least one non-zero angle.");
                DA.SetDataList(0, new List<Curve>() { basePolyline.ToPolylineCurve() });
                roofContourTree.Add(basePolyline, new GH_Path(0));
                DA.SetDataTree(1, roofContourTree);
                return;
            }

            // Notify user when some, but not all, angles are zero (zero disables that slope / inversion in neighbors)
            if (angles.Any(a => Math.Abs(a) < tolerance))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Some angles are 0. Their slopes will be disabled and derived from neighbors.");
            }

            // Beyond 90° the cotangent turns negative, so those edges move outward.
            if (angles.Any(a => Math.Abs(a) > double.Pi / 2))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Some angles exceed 90°. This can cause very large speeds and unpredictable results.");

            // Run deterministic simulation and emit results
            (List<Polyline> offsetHistory, List<List<Line>> offsetLines) = ComputeOffsetHistory(basePolyline, angles, tolerance);

            DA.SetDataList(0, offsetHistory);

            for (int step = 0; step < offsetLines.Count; step++)
            {
                GH_Path path = new(step);
                foreach (Line line in offsetLines[step])
                {
                    // Each contour segment becomes a two-point polyline in the branch for its
                    // step.
                    Polyline tempPolyline = [line.From, line.To];
                    roofContourTree.Add(tempPolyline, path);
                }
            }
            DA.SetDataTree(1, roofContourTree);
        }

        /// <summary>
        /// Deterministic straight skeleton/roof contour simulation.
        /// </summary>
        private (List<Polyline> OffsetHistory, List<List<Line>> OffsetLines) ComputeOffsetHistory(Polyline poly, List<double> angles, double tolerance)
        {
            // Reverse poly so its counter-clockwise
            bool wasClockWise = !PolylineHelpers.IsCounterClockwise(poly);
            // The normal (-y, x) points inward only for counter-clockwise order, so a clockwise
            // input is reversed before offsetting.
            if (wasClockWise)
            {
                poly.Reverse();
            }

            // Prepare segments and directions
            Line[] initialSegLines = poly.GetSegments();
            List<Vector3d> initialSegDirs = [.. initialSegLines.Select(s => s.UnitTangent)];
            int segCount = initialSegLines.Length;
            // Reversed edge i is input edge segCount - 1 - i: its angle, the last repeating, goes with it.
            if (wasClockWise) angles = [.. Enumerable.Range(0, segCount).Select(i => angles[Math.Min(segCount - 1 - i, angles.Count - 1)])];

            // Output histories and tracking arrays
            var history = new List<Polyline>();
            var hasEnded = new bool[segCount];
            // Each history starts as [From, To]. New lower points go in at afterBottomIns and new
            // upper points at beforeTopIns, and both start at 2, the end of the two-point list.
            var beforeTopIns = new int[segCount];
            var afterBottomIns = new int[segCount];

            // Initialize per segment histories
            for (int i = 0; i < segCount; i++)
            {
                Polyline hp = [initialSegLines[i].From, initialSegLines[i].To];
                history.Add(hp);
                hasEnded[i] = false;
                beforeTopIns[i] = 2;
                afterBottomIns[i] = 2;
            }

            // Speeds per segment
            var segSpeeds = angles.Select(a => Math.Abs(a) < tolerance ? 0.0 : 1.0 / Math.Tan(a)).ToList();

            // `currentPolylines` holds the remaining polylines (if one, may still be inner loop of evolving roof)
            List<PolylineCurve> currentPolylines = [poly.ToPolylineCurve()];
            List<List<Line>> allOffsetLines = [[.. initialSegLines]];

            List<double> totalSpeeds = [0];

            // Advance the offsets from collision to collision until none remain
            do
            {
                (List<int> collidedIndices, Line[] offsetLines, double speed) = FindCollisionAndOffsetLines(initialSegLines, initialSegDirs, segSpeeds, tolerance, hasEnded, currentPolylines);
                (Line[] splitLines, List<int> removedIndices, List<PolylineCurve> collidingRegion) = ResolveSelfIntersectionsUsingRegions(offsetLines, tolerance);

                // Translate offset lines by current speed
                totalSpeeds.Add(speed + totalSpeeds.Last());
                // The offset contour for each step is lifted in Z by the accumulated time, so each
                // step's height is the sum of all earlier collision times.
                var newlines = new List<Line>();
                var moveSegment = Vector3d.ZAxis * totalSpeeds.Last();
                for (int i = 0; i < segCount; i++)
                {
                    var seg = splitLines[i];
                    newlines.Add(new Line(seg.From + moveSegment, seg.To + moveSegment));
                }

                allOffsetLines.Add([.. offsetLines.Select(l => new Line(l.From + moveSegment, l.To + moveSegment))]);
                if (removedIndices.Count > 0)
                    allOffsetLines.Add(newlines);

                currentPolylines = collidingRegion;

                // Collision detected as return value
                if (collidedIndices.Count > 0)
                {
                    UpdateHistories(history, hasEnded, segCount, collidedIndices, newlines.ToArray(), beforeTopIns, afterBottomIns);
                }

                // Closed loop results as return value
                if (removedIndices.Count > 0)
                {
                    UpdateHistories(history, hasEnded, segCount, removedIndices, newlines.ToArray(), beforeTopIns, afterBottomIns);
                }

                // Collision and closed loops are unioned together
                initialSegLines = splitLines;
                // The loop stops when a step reports neither a collision nor a closed loop;
                // otherwise the same offsets would be recomputed forever with a zero time step.
                if (collidedIndices.Count == 0 && removedIndices.Count == 0) break;

            } while (currentPolylines.Count != 0);

            // Unfinalized lines in histories get extended after the last speed and receives incoming lines from the closing or flipped new lines
            var finalTranslation = Vector3d.ZAxis * totalSpeeds.Last();
            for (int i = 0; i < segCount; i++)
            {
                if (!hasEnded[i]) 
                {
                    // Segments that are still running are capped at the final height. From is
                    // inserted first; it lands before the beforeTopIns position, so both counters
                    // must grow by one.
                    history[i].Insert(afterBottomIns[i], initialSegLines[i].From + finalTranslation);
                    afterBottomIns[i]++;
                    history[i].Insert(beforeTopIns[i], initialSegLines[i].To + finalTranslation);
                    beforeTopIns[i]++;
                }
            }

            // Close linestrings
            foreach (Polyline line in history) 
            {
                // Repeating the first point closes each history polyline into an outline.
                line.Add(line.First);
            }

            // The outputs are reversed back so that the roof polylines line up with the edge order
            // of the input, which was reversed to make it counter-clockwise.
            if (wasClockWise)
            {
                // If given curve was originally clockwise undo the reversal
                history.Reverse();
                foreach (List<Line> stepLines in allOffsetLines)
                {
                    stepLines.Reverse();
                }
            }

            return (history, allOffsetLines);
        }

        /// <summary>
        /// Resolves a scenario with two or more closed loops emerging by finding the polyline contained within or
        /// equal to the border of the evolving roof as calculated with the speed translated offset lines and stitching
        /// it back together with the colliding segments
        /// </summary>
        private (Line[], List<int>, List<PolylineCurve>) ResolveSelfIntersectionsUsingRegions(Line[] offsetLines, double tolerance)
        {
            if (offsetLines == null || offsetLines.Length == 0)
            {
                return (offsetLines, [], []);
            }

            Polyline joinedPolyline = [];
            foreach (var line in offsetLines)
            {
                // Edges shorter than the tolerance are dropped, so the collapsed vertices do not
                // produce zero-length pieces in the region boolean.
                if (line.Length > tolerance)
                    joinedPolyline.Add(line.From);
            }

            if (joinedPolyline.Count == 0)
            {
                return (offsetLines, [], []);
            }

            // The curve passed to CreateBooleanRegions must be closed, so the first point is
            // appended when it is missing.
            if(!joinedPolyline.IsClosed)
            {
                joinedPolyline.Add(joinedPolyline.First);
            }

            PolylineCurve collisionCurve = new(joinedPolyline);
            CurveBooleanRegions booleanRegions = Curve.CreateBooleanRegions([collisionCurve], Plane.WorldXY, false, tolerance);
            List<PolylineCurve> regionCurves = [];
            for (int i = 0; i < booleanRegions.RegionCount; i++)
            {
                foreach (var region in booleanRegions.RegionCurves(i))
                {
                    if (region.TryGetPolyline(out Polyline regionPolyline))
                    {
                        regionCurves.Add(regionPolyline.ToPolylineCurve());
                    }
                }
            }
            // Only a single region is handled. When there are several, the offsets are returned
            // unchanged with no removed indices, and currentPolylines becomes empty, which stops
            // the main loop.
            if (booleanRegions.RegionCount > 1)
            {
                // Multiple region case
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The script does not support polylines that generate multiple regions");
                return (offsetLines, [], []);
            }
            if (booleanRegions.RegionCount == 0)
            {
                // Removed no lines entirely case
                return (offsetLines, [], []);
            }

            // Orient the roofloop region's curve so that it starts and ends closest to the point offset a tolerance in the
            // direction of the lengthwise tangent of the first segment
            collisionCurve.ClosestPoint(regionCurves[0].PointAtLength(tolerance), out double seamParameter);
            collisionCurve.ChangeClosedCurveSeam(seamParameter);
            var collisionPoints = FindSelfIntersections(collisionCurve, tolerance);

            // Single region case
            if (collisionPoints.Count == 0)
            {
                return (offsetLines, [], regionCurves);
            }

            List<Line> correctedLines = [];
            List<int> indicesRemoved = [];
            for (int i = 0; i < offsetLines.Length; i++)
            {
                var offsetLine = offsetLines[i];
                if (offsetLine.Length < tolerance)
                {
                    correctedLines.Add(offsetLine);
                    continue;
                }
                List<double> parameters = [0, 1];
                // Find points which collide with offset line's parameters
                // Find the closed loop segment containing main segment
                List<Point3d> pointsOffsetLineCollides = [];
                foreach (var pt in collisionPoints)
                {
                    var t = offsetLine.ClosestParameter(pt);
                    if (offsetLine.PointAt(t).DistanceTo(pt) < tolerance)
                    {
                        // A collision parameter whose point lies within tolerance of one already in
                        // the list is not added again, so the split does not produce near-zero
                        // sub-segments.
                        if (!parameters.Any(p => Math.Abs(p - t) * offsetLine.Length < tolerance))
                            parameters.Add(t);
                        pointsOffsetLineCollides.Add(pt);
                    }
                }

                parameters.Sort();
                List<Line> splitOffsetLineSegments = [];
                for (int j = 0; j < parameters.Count - 1; j++)
                {
                    var seg = new Line(offsetLine.PointAt(parameters[j]), offsetLine.PointAt(parameters[j + 1]));
                    splitOffsetLineSegments.Add(seg);
                }

                List<Line> containedLines = [];
                foreach (var subSeg in splitOffsetLineSegments)
                {
                    var mid = subSeg.PointAt(0.5);
                    bool isContained = false;
                    foreach (var plCurve in regionCurves)
                    {
                        // A sub-segment is kept when its midpoint lies within tolerance of a
                        // region boundary, meaning it is still part of the evolving front.
                        var onCurve = plCurve.ClosestPoint(mid, out double curt, tolerance);
                        if (onCurve)
                        {
                            isContained = true;
                            break;
                        }
                    }
                    if (isContained)
                        containedLines.Add(subSeg);
                }

                if (containedLines.Count > 0)
                {
                    // ! Select only the first. It is possible that in multiple closed loop cases
                    // ! that this results in reaching 0 missing lines at a local closed loop end
                    // ! resulting in a termination of the algorithm while offset curves remain
                    correctedLines.Add(containedLines[0]);
                    continue;
                }
                else if (pointsOffsetLineCollides.Count > 0) 
                {
                    // CASE: Segment didn't intersect any part of the evolving front, indicating the closed loop has ended.
                    var point = pointsOffsetLineCollides[0];
                    correctedLines.Add(new Line(point, point));
                    indicesRemoved.Add(i);
                    continue;
                }
                else
                {
                    correctedLines.Add(offsetLine);
                    continue;
                }
            }
            return (correctedLines.ToArray(), indicesRemoved, regionCurves);
        }

        private (List<int>, Line[], double) FindCollisionAndOffsetLines(Line[] segments, List<Vector3d> directions, List<double> speeds, double tolerance, bool[] hasCollided = null, List<PolylineCurve> currentRegions = null)
        {
            // Initialize variables
            if (segments == null || segments.Length < 3)
                throw new ArgumentException("At least three segments are required to form a closed polyline.");
            if (speeds == null || speeds.Count == 0)
                throw new ArgumentException("At least one speed value must be provided.");

            var validCollisionsAgainstPolylines = currentRegions != null && currentRegions.Count > 0;

            // If for some reason previously a region evolved...
            var simplifiedRegionCurves = new List<PolylineCurve>();
            if (validCollisionsAgainstPolylines)
            {
                foreach (var region in currentRegions)
                {
                    // The regions are reduced to their essential vertices first, so that
                    // whole-number curve parameters match real corners in the check below.
                    var simplifiedRegion = region.ToPolyline();
                    simplifiedRegion.ReduceSegments(tolerance);
                    simplifiedRegionCurves.Add(simplifiedRegion.ToPolylineCurve());
                }
            }

            // Extract each vertex, the incoming vector to the vertex, and the speed at that vertex in CCW form
            List<(Point3d point, Vector3d inDir, double speed, int origIndex)> verticesInfo = [];
            for (int i = 0; i < segments.Length; i++)
            {
                // If segment is not contained in or equal to an existing polyline and still has contracting length
                bool isValidSegment = segments[i].Length >= tolerance;

                // CASE: Len == 0, point lies in loop but isn't vertex.
                bool isValidCollisionPt = false;
                if (!isValidSegment && (validCollisionsAgainstPolylines))
                {
                    foreach (var polylineCurve in simplifiedRegionCurves)
                    {
                        var valid = polylineCurve.ClosestPoint(segments[i].From, out double t, tolerance);
                        // A zero-length segment counts as a vertex only when it sits inside a
                        // region edge and away from a corner, meaning its parameter is not an
                        // integer.
                        if (valid && Math.Abs(t - Math.Round(t)) > tolerance)
                        {
                            isValidCollisionPt = true;
                            break;
                        }
                    }
                }

                if (isValidSegment || isValidCollisionPt)
                {
                    verticesInfo.Add((
                        point: segments[i].From,
                        inDir: directions[i],
                        speed: (hasCollided != null && hasCollided[i]) ? 0 : speeds[i > speeds.Count - 1 ? speeds.Count - 1 : i],
                        origIndex: i));
                }
            }

            int n = verticesInfo.Count;
            // Fewer than three live vertices cannot form a loop, so no collision and a zero time
            // are returned.
            if (n < 3)
            {
                return ([], segments, 0);
            }

            Vector3d[] edgeVelocities = new Vector3d[n];
            for (int i = 0; i < n; i++)
            {
                int prev = (i - 1 + n) % n;
                int next = (i + 1) % n;
                Point3d pPrev = verticesInfo[prev].point;
                Point3d pCurr = verticesInfo[i].point;
                Point3d pNext = verticesInfo[next].point;

                // Get the shrinking speeds before and after the current vertex
                double v0 = prev < n ? verticesInfo[prev].speed : verticesInfo[n - 1].speed;
                double v1 = i < n ? verticesInfo[i].speed : verticesInfo[n - 1].speed;

                // Compute the incoming and outgoing unit normals
                var edgePrev = pCurr - pPrev;
                // A zero edge takes inDir first, so the normal below is not a zero vector.
                if (edgePrev.Length == 0)
                {
                    edgePrev = verticesInfo[prev].inDir;
                }
                var perpPrev = new Vector3d(-edgePrev.Y, edgePrev.X, 0);
                var edgeNext = pNext - pCurr;
                if (edgeNext.Length == 0)
                {
                    edgeNext = verticesInfo[i].inDir;
                }
                var perpNext = new Vector3d(-edgeNext.Y, edgeNext.X, 0);
                perpPrev.Unitize();
                perpNext.Unitize();
                var inDirUnit = new Vector3d(edgeNext);
                inDirUnit.Unitize();

                // Derive velocity as linear combination of perpendicular vector of incoming and outgoing segments and their inDir
                // formula: speed(incomingVertex) * normal(incomingVertex) + X * incomingVertex.Dir + Y * outgoingVertex.Dir = speed(outgoingVertex) * normal(outgoingVertex)
                // V1 = V0 (||Pi - Pi-1||(n_(i-1)^⊥ · d_i) − ||Pi+1 - Pi||(n_i^⊥ · d_i))/(||Pi - Pi-1||(d_(i-1) · d_i))
                double denominatorX = edgePrev * perpNext;
                // Near-parallel neighbours give a denominator close to zero, and the correction
                // term is then set to 0 to avoid huge speeds.
                var chX = (Math.Abs(denominatorX) > tolerance) ? (v1 * (perpNext * perpNext) - v0 * (perpPrev * perpNext)) / denominatorX : 0;

                // Y = (V0(n_(i-1)^⊥ * d_i) − V1(n_(i-1)^⊥ * d_(i-1)) + X(||Pi - Pi-1|| (d_(i-1) · d_i) - ||Pi+1 - Pi||))/(||Pi+1 - Pi||)
                double lenNext = edgeNext.Length;
                double denominatorY = (lenNext);
                double numeratorY = v0 * (perpPrev * inDirUnit) + chX * (edgePrev * inDirUnit) - v1 * (perpNext * inDirUnit);
                var chY = (Math.Abs(denominatorY) > tolerance) ? numeratorY / denominatorY : 0;

                // Final edge velocity: n_i^⊥ and incoming direction vector scaled
                edgeVelocities[i] = v1 * perpNext + chY * edgeNext;
            }

            // Compute the collision time among all segments moving
            List<int> contractedCollidingIndices = [];
            double earliestCollision = double.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                int next = (i + 1) % n;

                // Segment in question
                Vector3d incomingEdge = verticesInfo[next].point - verticesInfo[i].point;
                double edgeLength = incomingEdge.Length;

                // Skip if the segment has degenerated due to problem with translated offset segment containing close polylines
                if (edgeLength < tolerance) continue;

                Vector3d unitIncome = incomingEdge;
                unitIncome.Unitize();

                // Find dot product with relative velocity along the edge direction
                double relativeSpeedAlongEdge = (edgeVelocities[next] - edgeVelocities[i]) * unitIncome;

                // Skip if outliers and the speed is too small or the segments are basically moving with each other
                if (Math.Abs(relativeSpeedAlongEdge) <= tolerance) continue;

                // Time for endpoints to meet
                double collisionTime = -edgeLength / relativeSpeedAlongEdge;

                // If greater than zero, is the earliest collision found, has a chance of being a ring created after first time step
                if (collisionTime > 0)
                {
                    // Collision times within tolerance of the current earliest are grouped, so
                    // several edges vanishing at the same moment are all reported in one step.
                    if (collisionTime < earliestCollision - tolerance)
                    {
                        earliestCollision = collisionTime;
                        contractedCollidingIndices.Clear();
                        contractedCollidingIndices.Add(i);
                    }
                    else if (Math.Abs(collisionTime - earliestCollision) < tolerance)
                    {
                        contractedCollidingIndices.Add(i);
                    }
                }
            }
            if (contractedCollidingIndices.Count == 0)
            {
                // If no valid collision
                return ([], segments, 0);
            }

            // Move each edge along its velocity direction to the earliest collision time
            List<Point3d> offsetPoints = [];
            for (int i = 0; i < n; i++)
            {
                offsetPoints.Add(verticesInfo[i].point + edgeVelocities[i] * earliestCollision);
            }
            // The first point is repeated so that the loop below can form the last edge, from
            // vertex n-1 back to vertex 0.
            offsetPoints.Add(offsetPoints[0]);

            // Apply offsets to original segments for next iteration (NOTE ideal for CCW input))
            Line[] offsetLinesArray = [.. segments];
            for (int i = 0; i < offsetPoints.Count - 1; i++)
            {
                // Offset edges are written back at their original indices. Segments that were
                // skipped keep their previous line.
                offsetLinesArray[verticesInfo[i].origIndex] = new Line(offsetPoints[i], offsetPoints[i + 1]);
            }

            // The original segment indices of segments moving against each other and contracting toward a collision
            return ([.. contractedCollidingIndices.Select(i => verticesInfo[i].origIndex)], offsetLinesArray, earliestCollision);
        }

        /// <summary>
        /// Updates segment histories after collision handling.
        /// </summary>
        private static void UpdateHistories(List<Polyline> segmentHistories, bool[] hasCollided, int segCount, List<int> collidedIndices, Line[] lines, int[] nextInsertIndices, int[] prevInsertIndices)
        {
            foreach (int collidedSeg in collidedIndices)
            {
                // All collided indices are marked first, so the neighbour searches below skip
                // every segment that ends in this same step, and not only the earlier ones.
                hasCollided[collidedSeg] = true;
            }
            foreach (int collidedSeg in collidedIndices)
            {
                var l = lines[collidedSeg];
                // Add the end points of the collided line to the collided segment's history
                segmentHistories[collidedSeg].Insert(prevInsertIndices[collidedSeg], l.From);
                prevInsertIndices[collidedSeg]++;
                segmentHistories[collidedSeg].Insert(nextInsertIndices[collidedSeg], l.To);
                nextInsertIndices[collidedSeg]++;

                // Find the next earlier non-collided segment and insert a copy of From at the appropriate index
                int earlier = (collidedSeg - 1 + segCount) % segCount;
                bool foundPrev = false;
                // The search wraps around at most segCount times. If every segment has ended,
                // nothing is inserted.
                for (int k = 0; k < segCount; k++)
                {
                    if (!hasCollided[earlier])
                    {
                        foundPrev = true;
                        break;
                    }
                    earlier = (earlier - 1 + segCount) % segCount;
                }
                if (foundPrev)
                {
                    // The earlier neighbour receives the point inside its bottom run. Both of its
                    // counters shift by one, because the top insert position lies after this
                    // insertion.
                    segmentHistories[earlier].Insert(prevInsertIndices[earlier], l.From);
                    // The later insertion before also grows the array
                    prevInsertIndices[earlier]++;
                    nextInsertIndices[earlier]++;
                }

                // Find the next later non-collided segment and insert a copy of To at the appropriate index
                int later = (collidedSeg + 1) % segCount;
                bool foundNext = false;
                for (int k = 0; k < segCount; k++)
                {
                    if (!hasCollided[later])
                    {
                        foundNext = true;
                        break;
                    }
                    later = (later + 1) % segCount;
                }
                if (foundNext)
                {
                    // Only the later neighbour's top counter is used here and it is not advanced,
                    // so repeated inserts into the same neighbour stack up at that index.
                    segmentHistories[later].Insert(nextInsertIndices[later], l.To);
                }
            }
        }

        /// <summary>
        /// Finds the intersection points of a self-intersecting polyline.
        /// </summary>
        private static List<Point3d> FindSelfIntersections(PolylineCurve polylineCurve, double tolerance)
        {
            List<Point3d> collisionPoints = [];
            if (polylineCurve == null) return collisionPoints;

            foreach (var ie in Intersection.CurveSelf(polylineCurve, tolerance))
            {
                collisionPoints.Add(ie.PointA);
            }
            if (collisionPoints.Count > 0) return collisionPoints;

            // Fallback: Segment-to-segment check (for zero-length artifacts)
            if (!polylineCurve.TryGetPolyline(out Polyline pl))
            {
                return collisionPoints;
            }
            // pl.Count counts vertices, so the loops below run over the Count-1 segments of the
            // closed polyline.
            int segCount = pl.Count;
            for (int i = 0; i < segCount - 1; i++)
            {
                var segA = pl.SegmentAt(i);
                for (int j = i + 1; j < segCount - 1; j++)
                {
                    var segB = pl.SegmentAt(j);
                    if (Intersection.LineLine(segA, segB, out double t0, out double t1, tolerance, true))
                    {
                        // Only hits strictly inside one of the segments are kept, which filters
                        // out the shared endpoints of adjacent segments.
                        if ((t0 >= tolerance && t0 <= 1.0 - tolerance) || (t1 >= tolerance && t1 <= 1.0 - tolerance))
                        {
                            collisionPoints.Add(segA.PointAt(t0));
                        }
                    }
                }
            }
            return collisionPoints;
        }
    }
}

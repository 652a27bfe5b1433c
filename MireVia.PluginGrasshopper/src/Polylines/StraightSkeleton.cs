using System;
using System.Collections.Generic;
using System.Linq;
using MireVia.PluginGrasshopper.Goos;
using MireVia.SharedRhino.Src;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace MireVia.PluginGrasshopper.Components.Polylines
{
    public class StraightSkeleton : DiversComponent
    {
        public StraightSkeleton()
            : base(
                  "StraightSkeletonAlgorithm",
                  "StrSkel",
                  "The straight skeleton of a polygon is defined by a continuous shrinking process in which the edges of the polygon are moved inwards parallel to themselves at a constant speed. ",
                  "Polylines"
            )
        {
        }

        public override Guid ComponentGuid => new Guid("D4E5F6A7-8B9C-0D1E-2F3A-4B5C6D7E8F90");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new ParameterComponents.Param_Polyline(),
                "Base Polyline", "B", "Closed base polyline (XY plane assumed).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angles", "A",
                "Per-edge angles (radians). If fewer than segments are provided, the last value is reused.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Tolerance", "T",
                "Geometric tolerance used for collapsing segments and intersections. If omitted, the Rhino document tolerance is used.",
                GH_ParamAccess.item);
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new ParameterComponents.Param_Polyline(),
                "Roof Polylines", "P", "Offset history polylines (one per segment).", GH_ParamAccess.list);
            pManager.AddGenericParameter("Roof Contours", "C",
                "Polyline segments per time step as a data tree.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Polyline ghPolyline = null;
            List<double> angles = new List<double>();
            // This default is replaced when no tolerance is given. In that case the document
            // tolerance is used, with 0.01 as its fallback.
            double tolerance = 0.01;

            if (!DA.GetData(0, ref ghPolyline)) return;
            if (!DA.GetDataList(1, angles) || angles.Count == 0) return;
            if (!DA.GetData(2, ref tolerance))
                tolerance = RhinoDocHelpers.GetDocTolerance(0.01);

            Polyline poly = ghPolyline.Value;

            if (poly.Count < 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Polyline must have at least 3 vertices.");
                return;
            }

            if (!poly.IsClosed)
            {
                // An open polyline whose ends are within tolerance is closed by repeating the
                // first point. Ends farther apart are rejected.
                if (poly.First.DistanceTo(poly.Last) <= tolerance)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Base polyline is not closed; it will be closed automatically.");
                    poly.Add(poly.First);
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Polyline endpoints are too far apart to close within the given tolerance.");
                    return;
                }
            }

            // DataTree holding polyline segment steps per segment index (based on Example 3
            //   of https://www.grasshopper3d.com/forum/topics/data-tree-confusion#:~:text=Example%203:)
            DataTree<Polyline> contourSegments = new DataTree<Polyline>();

            // All angles zero → straight skeleton cannot move
            if (angles.All(a => Math.Abs(a) < tolerance))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "All angles are 0. The straight skeleton cannot move; set at least one non-zero angle.");
                DA.SetDataList(0, new List<Curve> { poly.ToPolylineCurve() });
                contourSegments.Add(poly, new GH_Path(0));
                DA.SetDataTree(1, contourSegments);
                return;
            }

            // Zero angles get speed 0 below. Those edges are only carried along by their
            // neighbours' vertex movement.
            if (angles.Any(a => Math.Abs(a) < tolerance))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Some angles are 0. Their slopes will be disabled and derived from neighbors.");
            }

            // Above 90° the cotangent turns negative, so those edges move outward.
            if (angles.Any(a => Math.Abs(a) > Math.PI / 2))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Some angles exceed 90°. This can cause very large speeds and unpredictable results.");
            }

            (List<Polyline> offsetHistory, List<List<Line>> contourSegmentsPerStep) =
                ComputeOffsetHistory(poly, angles, tolerance);

            DA.SetDataList(0, offsetHistory);

            for (int i = 0; i < contourSegmentsPerStep.Count; i++)
            {
                GH_Path path = new GH_Path(i);
                // Each contour line is output as a two-point polyline in the branch of its step.
                foreach (Line item in contourSegmentsPerStep[i])
                {
                    Polyline polyLine = new Polyline();
                    polyLine.Add(item.From);
                    polyLine.Add(item.To);

                    contourSegments.Add(polyLine, path);
                }
            }

            DA.SetDataTree(1, contourSegments);
        }

        /// <summary>
        /// Calculates the straight skeleton as an array of polylines showing the edge history starting
        /// from the base and following inward-moving edges until a vertex is reached.
        /// Inspired by https://www.youtube.com/watch?v=Iz321Borkpk
        /// </summary>
        /// <param name="poly">Base polyline. Should be closed.</param>
        /// <param name="angles">Edge slopes in radians. i.e. Pitch angle of an edge</param>
        /// <param name="tolerance">Geometric tolerance for solving the algorithm and the normalization of angles.</param>
        /// <returns>Polylines representing the offset of each edge at each time step</returns>
        private (List<Polyline> offsetHistory, List<List<Line>> contourSegmentsPerStep) ComputeOffsetHistory(Polyline poly, List<double> angles, double tolerance)
        {
            // Work in counter-clockwise order so that the left perpendicular (-y, x) of every edge
            // points into the outline. The outputs are reversed again at the end so they follow
            // the caller's edge order.
            bool wasClockWise = !PolylineHelpers.IsCounterClockwise(poly);
            if (wasClockWise)
            {
                poly.Reverse();
            }
            Line[] segments = poly.GetSegments();
            List<Vector3d> directions = segments.Select(s => s.UnitTangent).ToList();
            int segCount = segments.Length;
            // Reversed edge i is input edge segCount - 1 - i: its angle, the last repeating, goes with it.
            if (wasClockWise) angles = Enumerable.Range(0, segCount).Select(i => angles[Math.Min(segCount - 1 - i, angles.Count - 1)]).ToList();

            // History of offset line segments over time steps
            List<Polyline> segmentHistories = new List<Polyline>();

            // State: track which segments have collided
            bool[] hasCollided = new bool[segCount];

            int[] nextInsertIndices = new int[segCount];
            int[] prevInsertIndices = new int[segCount];

            // Initialize the history of edges
            for (int i = 0; i < segCount; i++)
            {
                Polyline history = new Polyline();
                history.Add(segments[i].From);
                history.Add(segments[i].To);
                segmentHistories.Add(history);

                hasCollided[i] = false;
                // Each history starts as [From, To]. Both insert indices begin at 2, so the first
                // raised To lands before the first raised From. The loop then runs base From, base
                // To, up the To side, and back down the From side.
                nextInsertIndices[i] = 2;
                prevInsertIndices[i] = 2;
            }

            // Speed is the horizontal distance an edge moves when the height (z) changes by 1 axis unit.
            var speeds = angles.Select(a => Math.Abs(a) < tolerance ? 0d : 1 / Math.Tan(a)).ToList();

            // Regions used for checking when polylines split their closed region into multiple regions.
            List<PolylineCurve> currentRegions = new List<PolylineCurve> { poly.ToPolylineCurve() };

            // Using the directions and speeds we can then export the contour segments for each time step if required.
            // 0 Index contourSegmentsOnTimestep[0] is the base polyline offset as zero. The first set of segments is 
            // not the base segment.
            List<List<Line>> contourSegmentsOnTimestep = new List<List<Line>> { segments.ToList() };
            // Heights add up over the steps. Because speeds are per unit of height, each step's
            // collision distance is also the height gained in that step.
            List<double> zHeights = new List<double> { 0 };

            // LOOP:
            // Find any collisions of the edges an output the lines for the next offset.
            // If there is collisions (i.e. if offset lines exists) check for any self collisions (i.e. a convex polygon) and if so
            // split the polygon into regions and resolve the inward moving lines from the self intersections.
            // Update the history for each with the new lines.
            // Check if there are any regions left to solve. Repeat while that is true.
            do
            {
                // 1. Check collision of offset edges.
                (var collidedIndices, var offsetLines, var collisionDistance) = FindCollisionAndOffsetLines(
                    segments, directions, speeds, tolerance, hasCollided, currentRegions);

                // We check the resulting region for self collision.
                // So we reduce the collision point. We get the offset ratio at each active vertex in order.
                // We check if any ratios are different, if so then we have self collision point to check.
                // The region will be defined by those points, ordered in the same vertex order.
                // We then boolean using that region against the offset lines. This should just split the existing lines.
                // We can find the closest parameter on the self collision mesh then use the index to remove the last line in the split.
                (Line[] selfIntersectedSegments, List<int> selfIntersectingIndices, List<PolylineCurve> newRegions) = 
                    ResolveSelfIntersectionsUsingRegions(offsetLines, tolerance);

                // The z of this step is the sum of all collision distances so far. It stays
                // unchanged when no collision was found, because the distance is then 0.
                zHeights.Add(collisionDistance + zHeights.Last());

                // Move the lines, project on to z view plane. Add to tree. Store the moved offset lines for later.
                List<Line> moveSegments = new List<Line>();
                Vector3d moveSegment = Vector3d.ZAxis * zHeights.Last();

                for (int i = 0; i < segCount; i++)
                {
                    moveSegments.Add(new Line(
                        selfIntersectedSegments[i].From + moveSegment,
                        selfIntersectedSegments[i].To + moveSegment
                    ));

                }

                // Add to tree
                contourSegmentsOnTimestep.Add(offsetLines.Select(l => new Line(
                    l.From + moveSegment,
                    l.To + moveSegment
                        )).ToList()); // Plus the base of the current time step.

                if (selfIntersectingIndices.Count > 0)
                {
                    contourSegmentsOnTimestep.Add(moveSegments); // Plus the base of the current time step.
                }

                currentRegions = newRegions;

                // If none of the lines collided and there are no remaining regions to resolve then exit.
                if (collidedIndices.Count > 0)
                {
                    // Edges that shrank to zero length are closed off in their histories before
                    // the self-collision edges are, both at the current height.
                    UpdateHistories(segmentHistories, hasCollided, segCount, collidedIndices,
                            moveSegments.ToArray(), nextInsertIndices, prevInsertIndices);
                }
                if (selfIntersectingIndices.Count > 0)
                {
                    UpdateHistories(segmentHistories, hasCollided, segCount, 
                        selfIntersectingIndices, moveSegments.ToArray(), nextInsertIndices, prevInsertIndices);
                }
                // The next step starts from the split lines, not from the raw offset lines.
                segments = selfIntersectedSegments;
                // Stop when a step produced neither a collision nor a split. Otherwise the loop
                // would repeat with zero distance forever.
                if (collidedIndices.Count == 0 && selfIntersectingIndices.Count == 0)
                {
                    break;
                }
            } while (currentRegions.Count > 0);

            Vector3d finalMoveSegment = Vector3d.ZAxis * zHeights.Last();

            // Insert the last segments at the end of the segments.
            for (int i = 0; i < segCount; i++)
            {
                if (!hasCollided[i])
                {
                    segmentHistories[i].Insert(prevInsertIndices[i],
                            segments[i].From + finalMoveSegment);
                    prevInsertIndices[i]++;
                    segmentHistories[i].Insert(nextInsertIndices[i],
                            segments[i].To + finalMoveSegment);
                    nextInsertIndices[i]++;
                }
            }

            // Duplication the first point as last to close the curve again.
            foreach (var segment in segmentHistories)
            {
                segment.Add(segment.First);
            }

            if (wasClockWise)
            {
                // Undo the orientation flip so that history i and contour entry i match input edge
                // i again.
                segmentHistories.Reverse();
                foreach (var lines in contourSegmentsOnTimestep)
                {
                    lines.Reverse();
                }
            }

            return (segmentHistories, contourSegmentsOnTimestep);
        }

        private (Line[] updatedSegments, List<int> selfCollisionIndices, List<PolylineCurve> currentRegions)
            ResolveSelfIntersectionsUsingRegions(Line[] offsetLines, double tolerance)
        {
            if (offsetLines == null || offsetLines.Length == 0)
            {
                return (offsetLines, new List<int>(), new List<PolylineCurve>());
            }

            Polyline collPoly = new Polyline();
            foreach (Line line in offsetLines)
            {
                // The collision polygon is built from the start points of non-degenerate lines
                // only, so collapsed edges do not add duplicate vertices.
                if (line.Length > tolerance)
                {
                    collPoly.Add(line.From);
                }
            }

            if (collPoly.Count == 0)
            {
                return (offsetLines, new List<int>(), new List<PolylineCurve>());
            }
            else if (!collPoly.IsClosed)
            {
                collPoly.Add(collPoly.First);
            }

            PolylineCurve collisionCurve = new PolylineCurve(collPoly);
            // Boolean regions on the world XY plane report whether the offset outline still
            // encloses area. More than one region means the outline has split.
            CurveBooleanRegions normalBooleanRegions = Curve.CreateBooleanRegions(
                new List<Curve> { collisionCurve }, Plane.WorldXY, false, tolerance);

            List<PolylineCurve> offsettedLinesBooleanRegion = new List<PolylineCurve>();
            for (int i = 0; i < normalBooleanRegions.RegionCount; i++)
            {
                foreach (Curve c in normalBooleanRegions.RegionCurves(i))
                {
                    if (c.TryGetPolyline(out Polyline poly))
                    {
                        offsettedLinesBooleanRegion.Add(poly.ToPolylineCurve());
                    }
                }
            }

            // Only a single region is supported. Returning empty regions and no split indices
            // makes the main loop stop.
            if (normalBooleanRegions.RegionCount > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                "The script does not support polylines that generate multiple regions");
                return (offsetLines, new List<int>(), new List<PolylineCurve>());
            }

            if (normalBooleanRegions.RegionCount == 0)
            {
                // No more region to solve.
                return (offsetLines, new List<int>(), new List<PolylineCurve>());
            }

            // The seam is moved onto a point near the start of the found region, so the
            // self-intersection search starts from the region side of the curve.
            collisionCurve.ClosestPoint(offsettedLinesBooleanRegion[0].PointAtLength(tolerance), out var tBase);
            collisionCurve.ChangeClosedCurveSeam(tBase);

            var collisionPoints = FindSelfIntersections(collisionCurve, tolerance);

            if (collisionPoints.Count == 0)
            {
                // Nothing equals, no self-collision or small segments to remove.
                return (offsetLines, new List<int>(), offsettedLinesBooleanRegion);
            }

            // 2. Split and update lines based on self-collision
            var updatedSegments = new List<Line>();
            var selfCollisionIndices = new List<int>();

            for (int i = 0; i < offsetLines.Length; i++)
            {
                Line line = offsetLines[i];
                // Segments shorter than tolerance cannot be split and pass through unchanged.
                if (line.Length < tolerance)
                {
                    updatedSegments.Add(line);
                }
                else
                {
                    // Find overlap points on the collision mesh.
                    var splitParams = new List<double> { 0, 1 };
                    var collisionPointsOnLine = new List<Point3d>();

                    foreach (var p in collisionPoints)
                    {
                        var t = line.ClosestParameter(p);
                        if (line.PointAt(t).DistanceTo(p) < tolerance)
                        {
                            // Parameters whose points lie within tolerance of an existing one's,
                            // including the ends 0 and 1, are not added twice. This avoids zero-length
                            // pieces.
                            if (!splitParams.Any(s => Math.Abs(s - t) * line.Length < tolerance))
                            {
                                splitParams.Add(t);
                            }
                            collisionPointsOnLine.Add(p);
                        }
                    }
                    splitParams.Sort();

                    // Create segments from split parameters
                    var splitLines = new List<Line>();
                    for (int j = 0; j < splitParams.Count - 1; j++)
                    {
                        var fromPoint = line.PointAt(splitParams[j]);
                        var toPoint = line.PointAt(splitParams[j + 1]);
                        splitLines.Add(new Line(fromPoint, toPoint));
                    }

                    var remainingLines = new List<Line>();
                    foreach (var splitLine in splitLines)
                    {
                        // A piece is kept when its midpoint lies on the region boundary. Pieces
                        // that lie outside the remaining region are dropped.
                        var lineMiddle = splitLine.PointAt(0.5);

                        bool found = false;
                        foreach (var region in offsettedLinesBooleanRegion)
                        {
                            if (region.ClosestPoint(lineMiddle, out var _, tolerance))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (found)
                        {
                            remainingLines.Add(splitLine);
                        }
                    }

                    if (remainingLines.Count > 0)
                    {
                        // Only the first surviving piece replaces the line, so each edge index
                        // still maps to exactly one line.
                        updatedSegments.Add(remainingLines[0]);
                    }
                    else if (collisionPointsOnLine.Count > 0)
                    {
                        var collisionPointOnLine = collisionPointsOnLine[0];
                        // An edge with no surviving piece collapses to a single point at its
                        // collision point and is reported as self-collided, so its history is
                        // closed.
                        updatedSegments.Add(new Line(collisionPointOnLine, collisionPointOnLine));
                        selfCollisionIndices.Add(i);
                    }
                    else
                    {
                        updatedSegments.Add(line);
                    }
                }
            }

            return (updatedSegments.ToArray(), selfCollisionIndices, offsettedLinesBooleanRegion);
        }

        /// <summary>
            /// Finds which polylines in the input array are colliding with each other and
            /// returns offset lines for each polyline.
            /// Offsets are based on the inputs of direction and speed.
            /// This can be a translation along a direction, or vertex movement.
            /// Also returns the Z axis distance traveled this time step.
            ///
            /// Collisions checks for any edges reaching as 0 length.
            /// Vertex movement is calculated using a separate formula from projecting to direction.
            /// </summary>
        private (List<int> collisions, Line[] offsetLines, double distanceTraveled) FindCollisionAndOffsetLines(
            Line[] segments, List<Vector3d> directions, List<double> speeds,
            double tolerance, bool[] hasCollided = null, List<PolylineCurve> currentRegions = null)
        {
            if (segments == null || segments.Length < 3)
            {
                throw new ArgumentException("At least three segments are required to form a closed polyline.");
            }

            if (speeds == null || speeds.Count == 0)
            {
                throw new ArgumentException("At least one speed value must be provided.");
            }

            // Step 1: Simplify polyline by removing tiny or unselected segments.
            bool hasRegions = currentRegions != null && currentRegions.Count > 0;
            var updatedPolyline = new List<PolylineCurve>();

            if (hasRegions)
            {
                foreach (var region in currentRegions)
                {
                    Polyline polyline = region.ToPolyline();
                    polyline.ReduceSegments(tolerance);
                    updatedPolyline.Add(polyline.ToPolylineCurve());
                }
            }

            // Determine which parts of the polyline to consider next.
            var verticesInfo = new List<(Point3d Point, Vector3d Direction, double Speed, int VertexIndex)>();
            for (int v = 0; v < segments.Length; v++)
            {
                // Edges shorter than tolerance are skipped unless their start lies on an active
                // region at a non-integer parameter. On a polyline curve, integer parameters are
                // vertices, so such a point sits inside a region edge.
                bool lengthTest = segments[v].Length >= tolerance;
                bool regionTest = false;
                if (hasRegions && !lengthTest)
                {
                    foreach (var region in updatedPolyline)
                    {
                        if (region.ClosestPoint(segments[v].From, out var t, tolerance))
                        {
                            if (Math.Abs(t - Math.Round(t)) > tolerance)
                            {
                                regionTest = true;
                                break;
                            }
                        }
                    }
                }
                if (lengthTest || regionTest)
                {
                    verticesInfo.Add((
                        segments[v].From,
                        directions[v],
                        hasCollided != null && hasCollided[v] ? 0 : speeds[v > speeds.Count - 1 ? speeds.Count - 1 : v],
                        v)
                    );
                }
            }
            int numVertices = verticesInfo.Count;

            // Step 2: Compute angle bisector directions at each vertex.
            if (numVertices < 3)
            {
                // With fewer than three active vertices there is no polygon left to shrink. Empty
                // collisions and zero distance end the main loop.
                return (new List<int>(), segments, 0);
            }

            Vector3d[] vertexDirections = new Vector3d[numVertices];
            for (int v = 0; v < numVertices; v++)
            {
                int vPrev = (v - 1 + numVertices) % numVertices;
                int vNext = (v + 1) % numVertices;

                Point3d pPrev = verticesInfo[vPrev].Point;
                Point3d p = verticesInfo[v].Point;
                Point3d pNext = verticesInfo[vNext].Point;

                double prevSpeed = vPrev < numVertices ? verticesInfo[vPrev].Speed : verticesInfo[numVertices - 1].Speed;
                double thisSpeed = v < numVertices ? verticesInfo[v].Speed : verticesInfo[numVertices - 1].Speed;

                Vector3d dirIn = p - pPrev;                  // Incoming edge direction
                if (dirIn.Length == 0)
                {
                    dirIn = verticesInfo[vPrev].Direction;
                }
                Vector3d perpIn = new Vector3d(-dirIn.Y, dirIn.X, 0); // Perp to incoming edge

                Vector3d dirOut = pNext - p;                 // Outgoing edge direction
                if (dirOut.Length == 0)
                {
                    dirOut = verticesInfo[v].Direction;
                }
                Vector3d perpOut = new Vector3d(-dirOut.Y, dirOut.X, 0); // Perp to outgoing edge

                perpIn.Unitize();
                perpOut.Unitize();

                // The magnitude of the cross product should be fixed at 1.
                Vector3d outUnit = new Vector3d(dirOut);
                outUnit.Unitize();

                double crossMag = dirIn * perpOut;
                // Near-parallel adjacent edges give a cross term close to 0. The slide is then
                // dropped instead of dividing by a tiny value.
                double beta = Math.Abs(crossMag) > tolerance
                    ? (thisSpeed * (perpOut * perpOut) - prevSpeed * (perpIn * perpOut)) / crossMag
                    : 0;

                // This is really just the displacement of the line after projecting out of the XZ plane.
                double dirMag = dirOut.Length;

                // If the angle is negative we need to flip the direction of the displacement.
                double term = prevSpeed * (perpIn * outUnit) + beta * (dirIn * outUnit) - thisSpeed * (perpOut * outUnit);
                double signedDistance = Math.Abs(dirMag) > tolerance ? term / dirMag : 0;

                // The vertex moves with the outgoing edge's offset (speed times inward normal)
                // plus a slide along the outgoing edge. The slide is chosen so the vertex also
                // stays on the incoming edge's offset line.
                vertexDirections[v] = thisSpeed * perpOut + signedDistance * dirOut;
            }

            // Step 3: Find minimal distance where some line segment length becomes 0.
            List<int> collisionIndices = new List<int>();
            double minDistance = double.PositiveInfinity;

            for (int v = 0; v < numVertices; v++)
            {
                int vNext = (v + 1) % numVertices;
                var diff = verticesInfo[vNext].Point - verticesInfo[v].Point;
                double lineLength = diff.Length;

                if (lineLength < tolerance)
                {
                    continue;
                }

                Vector3d lineDir = diff;
                lineDir.Unitize();

                var dirDiff = vertexDirections[vNext] - vertexDirections[v];
                double relativeSpeed = dirDiff * lineDir;

                if (Math.Abs(relativeSpeed) > tolerance)
                {
                    // The edge length changes at relativeSpeed per unit height, so it reaches zero
                    // after length / -relativeSpeed. For example, length 4 shrinking at -2
                    // collapses after 2 units. A growing edge gives a negative time and is
                    // ignored.
                    double tCollision = -lineLength / relativeSpeed;

                    if (tCollision > 0.0)
                    {
                        // Collisions within tolerance of the current minimum are grouped, so
                        // simultaneous collapses are handled in one step.
                        if (tCollision < minDistance - tolerance)
                        {
                            minDistance = tCollision;
                            collisionIndices.Clear();
                            collisionIndices.Add(v);
                        }
                        else if (Math.Abs(tCollision - minDistance) < tolerance)
                        {
                            collisionIndices.Add(v);
                        }
                    }
                }
            }

            if (collisionIndices.Count == 0)
            {
                return (new List<int>(), segments, 0);
            }

            // Step 4: Update segments and determine collisions.
            List<Point3d> simplifiedPoints = new List<Point3d>();
            for (int v = 0; v < numVertices; v++)
            {
                // Every active vertex is advanced by the same minimal distance, so the edge with
                // the earliest collision ends up with zero length.
                simplifiedPoints.Add(verticesInfo[v].Point + vertexDirections[v] * minDistance);
            }
            simplifiedPoints.Add(simplifiedPoints[0]); // Close the polyline.

            Line[] updatedSegments = segments.ToArray();

            for (int i = 0; i < simplifiedPoints.Count - 1; i++)
            {
                // Only active edges are replaced. Skipped short edges keep their previous lines in
                // the returned array.
                updatedSegments[verticesInfo[i].VertexIndex] = new Line(simplifiedPoints[i], simplifiedPoints[i + 1]);
            }

            return (collisionIndices.Select(i => verticesInfo[i].VertexIndex).ToList(),
                    updatedSegments, minDistance);
        }

        private static void UpdateHistories(
            List<Polyline> segmentHistories, bool[] hasCollided, int segCount,
            List<int> collidedIndices, Line[] lines,
            int[] nextInsertIndices, int[] prevInsertIndices)
        {
            foreach (int idx in collidedIndices)
            {
                hasCollided[idx] = true;
            }

            foreach (int idx in collidedIndices)
            {
                Line line = lines[idx];

                // Closest uncollided vertex towards the previous edge
                segmentHistories[idx].Insert(prevInsertIndices[idx], line.From);
                prevInsertIndices[idx]++;

                // Closest uncollided vertex towards the next edge
                segmentHistories[idx].Insert(nextInsertIndices[idx], line.To);
                nextInsertIndices[idx]++;

                // Check previous segments
                int prevIndex = (idx - 1 + segCount) % segCount;
                bool foundUncollidedPrev = false;

                // The search walks back past collided edges, at most once around, so the closing
                // point goes to the nearest edge that is still active.
                for (int i = 0; i < segCount; i++)
                {
                    if (!hasCollided[prevIndex])
                    {
                        foundUncollidedPrev = true;
                        break;
                    }
                    prevIndex = (prevIndex - 1 + segCount) % segCount;
                }

                if (foundUncollidedPrev)
                {
                    segmentHistories[prevIndex].Insert(prevInsertIndices[prevIndex], line.From);
                    prevInsertIndices[prevIndex]++;
                    // Inserting at the previous edge's prev index shifts the later entries of that
                    // history, so its next index is moved along with them.
                    nextInsertIndices[prevIndex]++;
                }

                // Check next segments
                int nextIndex = (idx + 1) % segCount;
                bool foundUncollidedNext = false;

                for (int i = 0; i < segCount; i++)
                {
                    if (!hasCollided[nextIndex])
                    {
                        foundUncollidedNext = true;
                        break;
                    }
                    nextIndex = (nextIndex + 1) % segCount;
                }

                if (foundUncollidedNext)
                {
                    segmentHistories[nextIndex].Insert(nextInsertIndices[nextIndex], line.To);
                }
            }
        }

        private static List<Point3d> FindSelfIntersections(PolylineCurve? polylineCurve, double tolerance)
        {
            List<Point3d> collisionPoints = new List<Point3d>();
            if (polylineCurve is null)
            {
                return collisionPoints;
            }

            // The curve's self-intersection routine is tried first. The pairwise segment test
            // below runs only when it finds nothing.
            foreach (var item in Intersection.CurveSelf(polylineCurve, tolerance))
            {
                collisionPoints.Add(item.PointA);
            }

            if (collisionPoints.Count > 0)
            {
                return collisionPoints;
            }

            if (!polylineCurve.TryGetPolyline(out Polyline? polyline))
            {
                return collisionPoints;
            }

            int pointCount = polyline.Count;

            for (int i = 0; i < pointCount - 1; i++)
            {
                Line segI = polyline.SegmentAt(i);

                // j runs on to the closing segment. Each pair of segments is tested once.
                for (int j = i + 1; j < pointCount - 1; j++)
                {
                    Line segJ = polyline.SegmentAt(j);

                    if (Intersection.LineLine(segI, segJ, out double tA, out double tB, tolerance, true))
                    {
                        // A hit is kept only when it falls inside at least one of the two
                        // segments. This excludes the shared endpoints of neighbouring segments,
                        // which always touch.
                        if ((tA >= tolerance && tA <= 1 - tolerance) ||
                            (tB >= tolerance && tB <= 1 - tolerance))
                        {
                            collisionPoints.Add(segI.PointAt(tA));
                        }
                    }
                }
            }

            return collisionPoints;
        }
    }
}

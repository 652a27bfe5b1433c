/*
 * Places a copy of a section curve at each distinct vertex of the rail, with the rail taken as a
 * polyline. The section plane is mapped onto a frame whose x axis is perpendicular to the rail
 * tangent and whose y axis is the rail plane normal. At vertices where the rail turns more sharply
 * than the angle tolerance, the section is projected along the incoming tangent onto a bisecting
 * mitre plane. Polyline points near the rail plane are snapped onto it, ResolveLocalCollisions
 * runs over all placed sections, and a closed rail gets its first section repeated at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using MireVia.Shared.Src;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Curves
{
    public partial class OrientSectionsAlongRail : DiversComponent
    {
        public OrientSectionsAlongRail() : base("Orient Sections Along Rail", "OrientSec",
            "Orients a list of section curves along a rail. Automatically detects sharp corners to create miter joints and resolves inner corner collisions for polyline sections.",
            "Curves") { }

        public override Guid ComponentGuid => new Guid("a1b2c3d4-e5f6-4a5b-b6c7-d8e9f0a1b2c3");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Sections", "S", "Section curves to orient along the rail. Can be any curve type, though polylines will get optimized corner sealing (where inner vertices at sharp rail corners are automatically merged to prevent overlapping geometry and gaps).", GH_ParamAccess.list);
            pManager.AddCurveParameter("Rail", "R", "The rail curve. It will be automatically evaluated for discrete corners or smooth tangents.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Section Plane", "SP", "Optional base plane of the sections. If omitted, a best-fit plane is computed.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Rail Plane", "RP", "Optional global reference plane for the rail. If omitted, a best-fit plane is computed.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angle Tolerance", "AT", "Angle tolerance in radians. Only corners sharper than this angle will trigger miter joints. If omitted, document angle tolerance is used.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for gap closing and continuity checks. Defaults to document tolerance.", GH_ParamAccess.item);

            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Oriented Sections", "OS", "The resulting oriented section curves.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Planes", "P", "The projection planes at each placement point.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Parameters", "t", "The parameters on the rail curve where the sections were placed.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> sections = new List<Curve>();
            Curve rail = null;
            Plane refSectionPlane = Plane.Unset;
            Plane refRailPlane = Plane.Unset;
            // -1 marks an angle tolerance that was not supplied; any negative input is also
            // replaced by the document value.
            double angleTol = -1.0;
            double tol = 0.01;

            if (!DA.GetDataList(0, sections) || sections.Count == 0) return;
            if (!DA.GetData(1, ref rail) || rail == null) return;
            DA.GetData(2, ref refSectionPlane);
            DA.GetData(3, ref refRailPlane);
            DA.GetData(4, ref angleTol);
            if (!DA.GetData(5, ref tol)) tol = RhinoDocHelpers.GetDocTolerance(0.01);


            if (angleTol < 0) angleTol = RhinoDocHelpers.GetDocAngleTolerance(0.01);
            // Corners are judged by cosine: an angle tolerance of 0.1 rad gives a cutoff of about
            // 0.995, and tangents whose dot product falls below it count as a corner.
            double angleCutoff = Math.Cos(angleTol);

            // Resolve planes
            if (!refSectionPlane.IsValid)
            {
                var sectionRef = sections[0];
                if (sectionRef.TryGetPolyline(out Polyline sectionPolyline))
                    refSectionPlane = PolylineHelpers.ComputePolylinePlane(sectionPolyline);
                else if (!sectionRef.TryGetPlane(out refSectionPlane))
                    refSectionPlane = Plane.WorldXY;
            }
            // The plane goes through SnapToPrimaryAxis whether it was given or derived from the
            // first section; the rail plane gets the same treatment below.
            refSectionPlane = PlaneHelpers.SnapToPrimaryAxis(refSectionPlane);

            if (!refRailPlane.IsValid)
            {
                if (rail.TryGetPolyline(out Polyline railPlanePolyline))
                    refRailPlane = PolylineHelpers.ComputePolylinePlane(railPlanePolyline);
                else if (!rail.TryGetPlane(out refRailPlane))
                    refRailPlane = Plane.WorldXY;
            }
            refRailPlane = PlaneHelpers.SnapToPrimaryAxis(refRailPlane);

            // Evaluate rail into a polyline
            Polyline railPolyline;
            if (!rail.TryGetPolyline(out railPolyline))
            {
                // A non-polyline rail is approximated with a 0.1 rad angle limit and tol as the
                // deviation, keeping the start point. Only the polyline is kept, and the temporary
                // curve is disposed.
                using (var asPoly = rail.ToPolyline(0, 0, 0.1, 0.0, 0.0, tol, 0.0, 0.0, true))
                {
                    if (asPoly != null) asPoly.TryGetPolyline(out railPolyline);
                }
            }
            if (railPolyline == null || railPolyline.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Rail could not be evaluated into valid segments.");
                return;
            }

            bool isClosed = railPolyline.IsClosed;
            int pointsCount = railPolyline.Count;
            int segmentsCount = railPolyline.SegmentCount;

            List<Curve> oriented = new List<Curve>();
            List<Plane> outPlanes = new List<Plane>();
            List<double> outParams = new List<double>();

            // A closed polyline repeats its first point at the end, so that point is skipped here
            // and a copy of the first section is appended after the loop.
            for (int i = 0; i < pointsCount - (isClosed ? 1 : 0); i++)
            {
                bool isEndPoint = !isClosed && (i == 0 || i == pointsCount - 1);

                double param = -1.0;
                double nearParam = -1.0;
                bool isCorner = false;

                if (rail.ClosestPoint(railPolyline[i], out param))
                {
                    // A G1 break within ±tol of the vertex's closest rail parameter whose tangent
                    // change passes the cutoff marks a corner.
                    isCorner = rail.GetNextDiscontinuity(Continuity.G1_continuous, param - tol, param + tol, angleCutoff, tol, out nearParam);
                }

                // Check seam across start/end boundary for closed curves
                if (!isCorner && isClosed && i == 0 && segmentsCount >= 2)
                {
                    Vector3d prevTan = railPolyline.SegmentAt(segmentsCount - 1).UnitTangent;
                    Vector3d startTan = railPolyline.SegmentAt(0).UnitTangent;
                    if (!prevTan.IsTiny(tol) && !startTan.IsTiny(tol))
                    {
                        // The dot product is clamped to [-1, 1]. Incoming +X and outgoing +Y give
                        // 0, which counts as a corner for any cutoff above 0.
                        double dot = Math.Max(-1.0, Math.Min(1.0, Vector3d.Multiply(prevTan, startTan)));
                        if (dot < angleCutoff) isCorner = true;
                    }
                }

                Vector3d tanAtStart;
                if (isCorner)
                {
                    // At a corner the incoming tangent is used. That is the previous segment, or
                    // the last segment at the start of a closed rail, or the first segment at the
                    // start of an open rail, which has no incoming one.
                    int segId = (i == 0) ? (isClosed ? segmentsCount - 1 : 0) : (i - 1);
                    tanAtStart = railPolyline.SegmentAt(segId).UnitTangent;
                }
                else
                {
                    // isCorner is false in this branch, so the rail tangent is taken at param
                    // itself.
                    double evalParam = param + (isCorner ? tol : 0.0);
                    tanAtStart = rail.TangentAt(evalParam);
                    if (!tanAtStart.IsValid || tanAtStart.IsTiny(tol))
                        tanAtStart = PolylineHelpers.GetSafeSegmentTangent(railPolyline, i, isClosed, tol);
                }

                if (tanAtStart.IsTiny(tol)) tanAtStart = PolylineHelpers.GetSafeSegmentTangent(railPolyline, i, isClosed, tol);
                // The last fallback is the rail plane's X axis, so the tangent used below is never
                // tiny.
                if (tanAtStart.IsTiny(tol)) tanAtStart = refRailPlane.XAxis;

                // If the tangent is parallel to the rail normal, the rail plane's X axis replaces
                // the perpendicular.
                var xAxis = Vector3d.CrossProduct(tanAtStart, refRailPlane.Normal);
                if (xAxis.IsTiny(tol)) xAxis = refRailPlane.XAxis;

                var currSec = DataHelpers.ItemAtOrLast(sections, i).DuplicateCurve();
                // The rail normal becomes the frame's y axis, so the section plane's x and y axes
                // map onto xAxis and the rail normal, and its normal lies along the rail tangent.
                var frameStart = new Plane(railPolyline[i], xAxis, refRailPlane.Normal);
                currSec.Transform(Transform.PlaneToPlane(refSectionPlane, frameStart));

                Plane projectionPlane = frameStart;
                if (!isEndPoint)
                {
                    if (isCorner)
                    {
                        // Example: incoming +X, outgoing +Y and rail normal +Z give xAxis (0, -1,
                        // 0) and cornerXAxis (1, 0, 0), so the mitre axis is (1, -1, 0).
                        // Projecting along +X onto that plane widens the section about 1.414 times
                        // across the corner.
                        var cornerXAxis = Vector3d.CrossProduct(railPolyline.SegmentAt(i).UnitTangent, refRailPlane.Normal);
                        // Adding the incoming and outgoing perpendiculars gives the bisector, and
                        // projecting onto it produces the mitre; opposite directions cancel, so
                        // xAxis is kept.
                        var miterX = xAxis + cornerXAxis;
                        if (miterX.IsTiny(tol)) miterX = xAxis;
                        projectionPlane = new Plane(railPolyline[i], miterX, refRailPlane.Normal);
                    }
                    // Open end vertices skip projection and keep the section square to the rail.
                    // For other non-corner vertices the projection plane is the frame that already
                    // holds the section, so only a mitre changes its shape.
                    currSec.Transform(Transform.ProjectAlong(projectionPlane, tanAtStart));
                }

                // Snapping uses the rail plane, not the frame.
                SnapCurveToPlane(currSec, refRailPlane, tol);

                oriented.Add(currSec);
                outPlanes.Add(projectionPlane);
                outParams.Add(param);
            }

            // Collision handling runs before the closing duplicate is added, so the duplicate
            // carries its result.
            ResolveLocalCollisions(oriented, outPlanes, isClosed, tol);

            if (isClosed && oriented.Count > 0)
            {
                // On a closed rail the first section, its plane and the rail's end parameter are
                // appended again, so the output closes the loop.
                oriented.Add(oriented[0].DuplicateCurve());
                outPlanes.Add(outPlanes[0]);
                outParams.Add(rail.Domain.T1);
            }

            DA.SetDataList(0, oriented);
            DA.SetDataList(1, outPlanes);
            DA.SetDataList(2, outParams);
        }

        private static void SnapCurveToPlane(Curve crv, Plane plane, double tol)
        {
            if (!(crv is PolylineCurve poly)) return;
            var pts = poly.ToPolyline();
            if (pts == null || pts.Count == 0) return;

            bool changed = false;
            for (int i = 0; i < pts.Count; i++)
            {
                // Only PolylineCurve points whose signed distance is smaller than tol move along
                // the normal by that distance. With tol 0.01, a point 0.004 above the plane lands
                // on it, while a point 0.02 above stays where it is.
                double d = plane.DistanceTo(pts[i]);
                if (Math.Abs(d) < tol)
                {
                    pts[i] = pts[i] - plane.Normal * d;
                    changed = true;
                }
            }

            // Points are written back only when at least one moved.
            if (!changed) return;
            for (int i = 0; i < pts.Count; i++)
                poly.SetPoint(i, pts[i]);
        }
    }
}

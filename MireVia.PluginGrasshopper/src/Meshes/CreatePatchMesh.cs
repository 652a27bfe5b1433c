/*
 * Builds a triangulated patch mesh from an outer polyline or a guide surface, plus optional holes,
 * inner polylines and inner points, and outputs it to Grasshopper. SolveInstance reads and filters
 * the inputs and drops holes that fall outside the outer boundary. When Project To Plane is on and
 * the inputs are not coplanar, it flattens copies of them onto the outer boundary's plane before
 * calling Mesh.CreatePatch. Faces whose centre lies inside a hole are then removed, but only when
 * both holes and inner polylines are present. If inputs were flattened, mesh vertices lying on the
 * flattened geometry are moved back onto the original 3D inputs, and unused vertices are culled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MireVia.PluginGrasshopper.Goos;
using MireVia.PluginGrasshopper.ParameterComponents;
using MireVia.SharedRhino.Src;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace MireVia.PluginGrasshopper.Components.Meshes;

public class CreatePatchMesh : DiversComponent
{
    public CreatePatchMesh()
        : base("Create Patch Mesh", "PatchMesh", "Creates a mesh patch from an outer boundary with optional holes, inner curves, and inner points.", "Meshes") { }
    public override Guid ComponentGuid => new("7f3d24b1-58c9-4e06-baf1-2a8d45f13c6e");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // SolveInstance reads inputs by position 0 to 9, so this registration order is the
        // contract between the two methods; inserting or reordering a parameter shifts every index
        // read below.
        pManager.AddParameter(new Param_Polyline(), "Outer Boundary", "OB", "Outer boundary polyline. if provided this will become the outer boundary of the resulting mesh.", GH_ParamAccess.item);
        pManager[0].Optional = true;
        pManager.AddSurfaceParameter("Pullback Surface", "PS", "Optional 3D guide surface that acts like a mold for the patch. When provided, the resulting mesh will attempt to conform to the shape and curvature of this surface, while still stretching to securely connect all of your specified boundaries and points.", GH_ParamAccess.item);
        pManager[1].Optional = true;
        pManager.AddParameter(new Param_Polyline(), "Holes", "H", "Optional closed hole polylines removed from the patch region.", GH_ParamAccess.list);
        pManager[2].Optional = true;
        pManager.AddParameter(new Param_Polyline(), "Inner Polylines", "IPL", "Optional interior polylines that influence patch triangulation adding faces on both sides.", GH_ParamAccess.list);
        pManager[3].Optional = true;
        pManager.AddPointParameter("Inner Points", "IP", "Optional interior points that will be added to the resulting patch mesh.", GH_ParamAccess.list);
        pManager[4].Optional = true;
        pManager.AddBooleanParameter("Trim Back", "TB", "Only used when an Outer Boundary has not been provided. When that is the case, the function uses the perimeter of the surface as the outer boundary instead. If true, any face of the resulting triangulated mesh that contains a vertex of the perimeter boundary will be removed.", GH_ParamAccess.item, false);
        pManager.AddIntegerParameter("Divisions", "D", "Only used when an Outer Boundary has not been provided. When that is the case, division becomes the number of divisions each side of the surface's perimeter will be divided into to create an outer boundary to work with.", GH_ParamAccess.item);
        pManager[6].Optional = true;
        pManager.AddBooleanParameter("Project To Plane", "PP", "Enable this to calculate the patch on a flat 2D plane before warping it back to your 3D curves. This produces much cleaner and more reliable mesh topology for complex, highly non-planar boundaries.", GH_ParamAccess.item, false);
        pManager.AddNumberParameter("Angle Tolerance", "AT", "Maximum angle between unit tangents and adjacent vertices. If omitted, the Rhino document angle tolerance is used.", GH_ParamAccess.item);
        pManager[8].Optional = true;
        pManager.AddNumberParameter("Tolerance", "T", "Distance tolerance used for coplanarity checks and projected-vertex closest-point remapping. If omitted, the Rhino document absolute tolerance is used.", GH_ParamAccess.item);
        pManager[9].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddMeshParameter("Mesh", "M", "Generated patch mesh.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        GH_Polyline? ghOuter = null;
        // hasOuter is false when no boundary was supplied, and the surface then becomes mandatory.
        var hasOuter = DA.GetData(0, ref ghOuter);

        Surface? inputSurface = null;
        DA.GetData(1, ref inputSurface);

        var ghHoles = new List<GH_Polyline>();
        var ghInnerPolylines = new List<GH_Polyline>();
        var ghInnerPoints = new List<Point3d>();
        DA.GetDataList(2, ghHoles);
        DA.GetDataList(3, ghInnerPolylines);
        DA.GetDataList(4, ghInnerPoints);

        var trimBack = false;
        // When D is omitted, division stays 0 and is passed unchanged to Mesh.CreatePatch.
        var division = 0;
        var projectToPlane = true;
        DA.GetData(5, ref trimBack);
        DA.GetData(6, ref division);
        DA.GetData(7, ref projectToPlane);

        // At least one of the two shape sources is required; holes or points alone cannot define a
        // patch.
        if (!hasOuter && inputSurface is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Provide either Outer Boundary or Pullback Surface.");
            return;
        }

        var angleTolerance = 0.0;
        // A missing value and an explicit 0 both fall back to the document angle tolerance, so 0
        // can never be used as a real tolerance.
        if (!DA.GetData(8, ref angleTolerance) || angleTolerance == 0.0)
            angleTolerance = RhinoDocHelpers.GetDocAngleTolerance(0.01);

        var tolerance = 0.0;
        // Same rule as the angle tolerance: omitted or 0 means the document tolerance.
        if (!DA.GetData(9, ref tolerance) || tolerance == 0.0)
            tolerance = RhinoDocHelpers.GetDocTolerance(0.01);

        Polyline? outerBoundary = null;
        if (hasOuter)
        {
            outerBoundary = ghOuter?.Value;
            // A boundary that is supplied but unusable stops the solve instead of falling back to
            // the surface.
            if (outerBoundary is null || !outerBoundary.IsValid || outerBoundary.Count < 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Outer Boundary is invalid.");
                return;
            }
        }

        // Holes with fewer than two vertices or invalid values are dropped silently, with no
        // warning.
        var holes = ghHoles
            .Where(p => p?.Value is not null && p.Value.IsValid && p.Value.Count >= 2)
            .Select(p => new Polyline(p.Value))
            .ToList();

        var patchPlane = Plane.Unset;
        // The containment test needs an outer boundary, so in a surface-only patch every hole is
        // kept unfiltered and patchPlane stays unset.
        if (outerBoundary is not null && holes.Count > 0)
        {
            patchPlane = PolylineHelpers.ComputePolylinePlane(outerBoundary);

            // Keep only the holes that lie inside the outer boundary.
            var originalHoleCount = holes.Count;
            holes = holes.Where(h => PolylineHelpers.IsPolylineInsidePolyline(outerBoundary, h, patchPlane, tolerance)).ToList();

            if (holes.Count < originalHoleCount)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{originalHoleCount - holes.Count} hole(s) were outside the outer boundary and have been skipped.");
            }
        }

        var innerPolylines = ghInnerPolylines
            .Where(p => p?.Value is not null && p.Value.IsValid)
            .Select(p => new Polyline(p.Value))
            .ToList();
        // Points that are not valid are filtered out here and never reach the patch or the
        // coplanarity test.
        var innerPoints = ghInnerPoints.Where(p => p.IsValid).ToList();

        var projectInputs = false;

        if (projectToPlane && outerBoundary is not null)
        {
            // This reuses the plane from the hole check when it was already computed, so both
            // steps work on the same plane.
            if (!patchPlane.IsValid)
                patchPlane = PolylineHelpers.ComputePolylinePlane(outerBoundary);

            // Flattening happens only if some vertex lies farther than tolerance from the plane;
            // coplanar inputs go to CreatePatch as they are, and the later remapping is skipped.
            projectInputs = !AreGeometriesCoplanar(patchPlane, outerBoundary, holes, innerPolylines, innerPoints, tolerance);
        }

        // Project the input geometry onto the patch plane when it is not already coplanar.
        var patchOuter = outerBoundary is null ? null : new Polyline(outerBoundary);
        // Without projection these are the same list instances as the originals, which is harmless
        // because they are only read afterwards.
        var projectedHoles = holes;
        var projectedInnerPolylines = innerPolylines;
        var projectedInnerPoints = innerPoints;

        if (projectInputs)
        {
            var projection = Transform.PlanarProjection(patchPlane);
            // projectInputs can be true only when outerBoundary exists, so patchOuter is non-null
            // here; only the copy is flattened, and outerBoundary keeps its 3D shape for
            // remapping.
            patchOuter!.Transform(projection);
            projectedHoles = ProjectPolylines(holes, projection);
            projectedInnerPolylines = ProjectPolylines(innerPolylines, projection);
            projectedInnerPoints = ProjectPoints(innerPoints, projection);
        }

        // In a surface-only patch patchOuter is null; trimBack and division matter only in that
        // case, according to their input descriptions.
        var mesh = Mesh.CreatePatch(
            patchOuter!,
            angleTolerance,
            inputSurface,
            ToPolylineCurves(projectedHoles),
            ToPolylineCurves(projectedInnerPolylines),
            projectedInnerPoints,
            trimBack,
            division);

        // A null or invalid result ends the solve with an error and leaves the output empty.
        if (mesh is null || !mesh.IsValid)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mesh.CreatePatch failed to generate a valid mesh.");
            return;
        }

        // --- FACE TRIMMING STEP ---
        if (projectedInnerPolylines.Count > 0 && projectedHoles.Count > 0)
        {
            // With an outer boundary the plane was computed for the hole containment test, so it
            // is unset here only for a surface-only patch, which is trimmed on its first hole's plane.
            if (!patchPlane.IsValid)
                patchPlane = PolylineHelpers.ComputePolylinePlane(projectedHoles[0]);

            // Gather the index of faces whose center lies inside one of the hole profiles.
            var faceIndicesToDelete = new List<int>();
            // Indices are collected in ascending order during the scan and deleted in one call
            // afterwards, so they stay stable while the loop runs.
            var numFaces = mesh.Faces.Count;

            for (var i = 0; i < numFaces; i++)
            {
                // Only the face centre is tested, so a face that straddles a hole edge is kept or
                // removed depending on which side its centre falls.
                var faceCenter = mesh.Faces.GetFaceCenter(i); 

                // Check if this face sits inside any of the holes
                var isInsideAnyHole = false;
                foreach (var holePoly in projectedHoles)
                {
                    // The first hole that contains the centre is enough; the remaining holes are
                    // not checked.
                    if (PolylineHelpers.IsPointInsidePolyline(holePoly, patchPlane, faceCenter, tolerance))
                    {
                        isInsideAnyHole = true;
                        break;
                    }
                }

                if (isInsideAnyHole)
                    faceIndicesToDelete.Add(i);
            }

            if (faceIndicesToDelete.Count > 0)
            {
                mesh.Faces.DeleteFaces(faceIndicesToDelete);
            }
        }
        // --------------------------

        // Move the vertices of the projected geometry back onto the original inputs
        if (projectInputs)
        {
            // This runs after trimming, so the hole test above uses the flat coordinates that
            // match projectedHoles.
            RepositionProjectedBoundaryVertices(
                mesh,
                outerBoundary!, patchOuter!, holes, projectedHoles,
                innerPolylines, projectedInnerPolylines, innerPoints, projectedInnerPoints,
                tolerance);
        }

        // Deleted faces can leave vertices with no face, and those vertices are removed before
        // output.
        mesh.Vertices.CullUnused();
        DA.SetData(0, mesh);
    }

    // Provides outcome based on Coplanar Geometry potentially becoming inputs for Transform Projection and CreatePatch Mesh
    private static bool AreGeometriesCoplanar(
        Plane plane,
        Polyline outer,
        List<Polyline> holes,
        List<Polyline> innerPolylines,
        List<Point3d> innerPoints,
        double tolerance)
    {
        // Check all outer boundary points
        foreach (var pt in outer)
            if (Math.Abs(plane.DistanceTo(pt)) > tolerance)
                return false;

        // Check all inner points
        foreach (var pt in innerPoints)
            if (Math.Abs(plane.DistanceTo(pt)) > tolerance)
                return false;

        // Check all hole and inner polyline vertices
        var allPolylines = holes.Concat(innerPolylines);
        // Checks stop at the first vertex farther than tolerance; DistanceTo is signed, hence
        // Math.Abs. For example, with tolerance 0.01 a vertex 0.02 below the plane gives -0.02,
        // whose absolute value exceeds 0.01, so the result is false.
        foreach (var poly in allPolylines)
            foreach (var pt in poly)
                if (Math.Abs(plane.DistanceTo(pt)) > tolerance)
                    return false;

        // Empty hole, polyline and point lists pass, so the outer boundary alone can decide
        // coplanarity.
        return true;
    }

    // Goes through planar projection steps
    private static List<Polyline> ProjectPolylines(IEnumerable<Polyline> polylines, Transform projection) =>
        [.. polylines.Select(p => {
            // Each polyline is copied so that the original stays unprojected; remapping pairs
            // every original with its projected copy.
            var projected = new Polyline(p);
            projected.Transform(projection);
            return projected;
        })];

    // Goes through planar projection steps
    private static List<Point3d> ProjectPoints(IEnumerable<Point3d> points, Transform projection) =>
        [.. points.Select(p => {
            // Point3d is a struct, so this assignment copies it and Transform changes only the
            // local value.
            var projected = p;
            projected.Transform(projection);
            return projected;
        })];

    // Converts polylines to polyline curves
    private static List<Curve> ToPolylineCurves(IEnumerable<Polyline> polylines) =>
        [.. polylines.Select(p => (Curve)new PolylineCurve(p))];

    // Maps mesh vertices lying on the projected geometry back onto the original geometry
    private static void RepositionProjectedBoundaryVertices(
        Mesh mesh,
        Polyline originalOuter,
        Polyline projectedOuter,
        List<Polyline> originalHoles,
        List<Polyline> projectedHoles,
        List<Polyline> originalInnerPolylines,
        List<Polyline> projectedInnerPolylines,
        List<Point3d> originalPoints,
        List<Point3d> projectedPoints,
        double tolerance)

    {
        // Keeps the match distance positive even if tolerance is zero or negative.
        var epsilon = Math.Max(tolerance, 1e-9);

        // Outer boundary first, then holes, then inner polylines; projectedCurves must be built in
        // exactly this order so that curveIndex pairs each projected curve with its original.
        var sourceCurves = new[]
        {
            new PolylineCurve(originalOuter)
        }
        .Concat(ToPolylineCurves(originalHoles))
        .Concat(ToPolylineCurves(originalInnerPolylines))
        .ToArray();

        var projectedCurves = new[]
        {
            new PolylineCurve(projectedOuter)
        }
        .Concat(ToPolylineCurves(projectedHoles))
        .Concat(ToPolylineCurves(projectedInnerPolylines))
        .ToArray();

        var originalPointsArray = originalPoints.ToArray();
        var projectedPointsArray = projectedPoints.ToArray();

        // Vertices are edited in a single-precision copy and written back only after all of them
        // are matched.
        var vertices = mesh.Vertices.ToPoint3fArray();

        for (var i = 0; i < vertices.Length; i++)
        {
            var vertex = (Point3d)vertices[i];

            var replacedByPoint = false;
            // Inner points take priority over curves, and the first point within epsilon wins.
            for (var pointIndex = 0; pointIndex < projectedPointsArray.Length; pointIndex++)
            {
                if (vertex.DistanceTo(projectedPointsArray[pointIndex]) <= epsilon)
                {
                    vertices[i] = (Point3f)originalPointsArray[pointIndex];
                    replacedByPoint = true;
                    break;
                }
            }

            if (replacedByPoint)
                continue;

            // The first curve within epsilon wins, so a vertex near both the outer boundary and a
            // hole maps to the outer boundary; a vertex that matches nothing stays on the plane.
            for (var curveIndex = 0; curveIndex < projectedCurves.Length; curveIndex++)
            {
                var projectedCurve = projectedCurves[curveIndex];

                // The maximum-distance overload returns false when no curve point lies within
                // epsilon, so distant curves are skipped cheaply.
                if (!projectedCurve.ClosestPoint(vertex, out var t, epsilon))
                    continue;

                var closestPoint = projectedCurve.PointAt(t);
                if (vertex.DistanceTo(closestPoint) <= epsilon)
                {
                    // A polyline curve has vertex k at parameter k, and the projection is linear,
                    // so the same t lands at the same fraction along the original segment. For
                    // example, t = 2.5 on the flat curve maps to the midpoint between original
                    // vertices 2 and 3.
                    vertices[i] = (Point3f)sourceCurves[curveIndex].PointAt(t);
                    break;
                }
            }
        }

        // The vertex count is unchanged by this method, so index i in the array still addresses
        // the same mesh vertex.
        for (var i = 0; i < vertices.Length; i++)
            mesh.Vertices[i] = vertices[i];
    }
}

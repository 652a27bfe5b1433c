using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    /// <summary>
    /// Checks whether a test mesh is entirely contained within a collection of closed container meshes.
    /// It uses a multi-stage algorithm:
    /// 1. Probing face centers (offset along normals) to reliably detect regions pressed against container boundaries.
    /// 2. Probing smoothed vertex positions (offset along vertex normals) to detect vertices poking through boundaries.
    /// To handle border conditions robustly (such as when mesh vertices lie exactly on container faces, or pass through edges/seams,
    /// or single vertices touch boundaries), it collapses very small faces before checking. Points that are extremely close
    /// to naked edges of the mesh are skipped (treated as valid).
    /// </summary>
    public class CheckMeshContainment : DiversComponent
    {
        public CheckMeshContainment()
            : base("Check Mesh Containment", "MeshContained",
                  "Checks if a test mesh is entirely contained within a list of closed container meshes, using a face-center and vertex checking algorithm.",
                  "Meshes")
        { }

        public override Guid ComponentGuid => new Guid("b3c4d5e6-a1b2-c3d4-e5f6-7a8b9c0d1e2f");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Test Mesh", "M", "The mesh to check for containment.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Containers", "CM", "A list of closed meshes acting as the boundaries.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for proximity and intersection checks. If omitted, document tolerance is used.", GH_ParamAccess.item);
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Contained", "C", "True if the test mesh is fully contained inside the container meshes.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh inputTestMesh = null;
            var containerMeshes = new List<Mesh>();
            double tolerance = 0.01;

            if (!DA.GetData(0, ref inputTestMesh)) return;
            if (!DA.GetDataList(1, containerMeshes)) return;
            // When no tolerance is wired in, the document tolerance is used, with 0.01 as the
            // fallback.
            if (!DA.GetData(2, ref tolerance)) tolerance = RhinoDocHelpers.GetDocTolerance(0.01);

            if (inputTestMesh == null || !inputTestMesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid test mesh.");
                return;
            }

            bool isContained = IsMeshContained(inputTestMesh, containerMeshes, tolerance);
            DA.SetData(0, isContained);
        }

        /// <summary>
        /// Checks if <paramref name="testMesh"/> is contained within the given <paramref name="containerMeshes"/>,
        /// using the specified <paramref name="tolerance"/>.
        /// </summary>
        public static bool IsMeshContained(
            Mesh testMesh,
            List<Mesh> containerMeshes,
            double tolerance)
        {
            // An empty or missing input, or no valid closed container, gives false rather than
            // true.
            if (testMesh == null || !testMesh.IsValid || testMesh.Faces.Count == 0 || containerMeshes == null)
                return false;

            // 1. Join containers & filter out invalid ones
            var containersJoined = new Mesh();
            var validContainers = new List<Mesh>();

            foreach (var c in containerMeshes)
            {
                // Open or invalid containers are skipped without any message. Only closed meshes
                // can answer inside or outside queries.
                if (c != null && c.IsValid && c.IsClosed)
                {
                    containersJoined.Append(c);
                    validContainers.Add(c);
                }
            }

            if (validContainers.Count == 0)
                return false;

            // 2. Prepare test mesh & check naked edges
            var workMesh = testMesh.DuplicateMesh();

            // Get naked edges of the workMesh as polylines
            var nakedEdgesPolylines = workMesh.GetNakedEdges();
            var nakedEdgeCurves = new List<Curve>();
            if (nakedEdgesPolylines != null && nakedEdgesPolylines.Length > 0)
            {
                foreach (var pline in nakedEdgesPolylines)
                {
                    nakedEdgeCurves.Add(new PolylineCurve(pline));
                }
            }

            // 3. Collapse small faces to make all border conditions robust
            // Collapse faces with area smaller than tolerance * 0.1
            workMesh.CollapseFacesByArea(tolerance * 0.1, 0.0);
            workMesh.FaceNormals.ComputeFaceNormals();
            workMesh.Normals.ComputeNormals();

            // 4. Face Center Check (check center of faces moved along face normal)
            for (int i = 0; i < workMesh.Faces.Count; i++)
            {
                var fCenter = workMesh.Faces.GetFaceCenter(i);
                var fNormal = (Vector3d)workMesh.FaceNormals[i];

                // Check if it's close to any naked edge
                bool closeToNaked = false;
                if (nakedEdgeCurves.Count > 0)
                {
                    // Face centers within 0.1 × tolerance of an open border are exempt from the
                    // check.
                    closeToNaked = IsCloseToNakedEdges(fCenter, nakedEdgeCurves, tolerance * 0.1);
                }

                if (!closeToNaked)
                {
                    // Small offset in normal direction
                    var testPt = fCenter + fNormal * (tolerance * 0.1);
                    if (IsOutsideContainers(testPt, fNormal, validContainers, containersJoined, tolerance))
                        return false;
                }
            }

            // 5. Smoothed Vertex Check (check vertices moved toward their connected vertices, then along the vertex normal)
            for (int i = 0; i < workMesh.Vertices.Count; i++)
            {
                var vPt = (Point3d)workMesh.Vertices[i];
                var vNormal = (Vector3d)workMesh.Normals[i];

                // Get connected vertices
                int[] connected = workMesh.Vertices.GetConnectedVertices(i);
                var smoothedDir = Vector3d.Zero;
                foreach (int cIdx in connected)
                {
                    var cPt = (Point3d)workMesh.Vertices[cIdx];
                    var dir = new Vector3d(cPt.X - vPt.X, cPt.Y - vPt.Y, cPt.Z - vPt.Z);
                    dir.Unitize();
                    smoothedDir += dir;
                }

                if (connected.Length > 0)
                {
                    // This averages the unit directions to the neighbours. Its length is at most 1
                    // and shrinks as the directions cancel.
                    smoothedDir /= connected.Length;
                }

                // Limit the offset to the tolerance length
                if (smoothedDir.Length > tolerance)
                {
                    smoothedDir.Unitize();
                    smoothedDir *= tolerance;
                }

                var testPt = vPt + smoothedDir;

                // Check if it's close to any naked edge
                bool closeToNaked = false;
                if (nakedEdgeCurves.Count > 0)
                {
                    // The naked-edge test uses the smoothed point, before the normal offset is
                    // added.
                    closeToNaked = IsCloseToNakedEdges(testPt, nakedEdgeCurves, tolerance * 0.1);
                }

                if (!closeToNaked)
                {
                    testPt += vNormal * (tolerance * 0.1);
                    if (IsOutsideContainers(testPt, vNormal, validContainers, containersJoined, tolerance))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Determines if a test point is located outside all containers.
        /// A point inside any container is not outside.
        /// For a point outside a container, a ray is cast along the normal against
        /// the joined containers mesh. If the intersection is very close (within tolerance),
        /// it returns false (meaning it's not strictly outside, but a border condition, so we allow it).
        /// </summary>
        private static bool IsOutsideContainers(Point3d point, Vector3d normal, List<Mesh> containers, Mesh joinedContainers, double tolerance)
        {
            foreach (var container in containers)
            {
                // Check if point is outside container
                if (!container.IsPointInside(point, tolerance * 0.1, false))
                {
                    // Ray cast along normal from test point to find intersection with joined container mesh
                    double rayIntersectT = Intersection.MeshRay(joinedContainers, new Ray3d(point, normal));

                    // No intersection within tolerance distance: strictly outside this container
                    if (rayIntersectT > tolerance || rayIntersectT < 0)
                    {
                        continue;
                    }
                }

                // A point needs to be inside, or touching, only one container to pass. The joined
                // list acts as a union.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines if a point is close to any of the curves given (implied as Naked edges).
        /// </summary>
        private static bool IsCloseToNakedEdges(Point3d p, List<Curve> nakedCurves, double tol)
        {
            foreach (var crv in nakedCurves)
            {
                // This is true when the point lies within tol of the curve, since ClosestPoint
                // fails beyond that distance.
                if (crv.ClosestPoint(p, out double t, tol))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

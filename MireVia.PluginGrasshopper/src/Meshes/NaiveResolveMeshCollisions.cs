/*
 * Places meshes one at a time in input order, moving each to the nearest candidate point where its
 * offset mesh clashes with no other mesh, and outputs a final position and an OK flag per mesh.
 * SolveInstance checks the lists, then works on duplicated meshes so that translating them leaves
 * the inputs untouched. For each index it first tests the current placement with MeshClashes; if
 * that clashes, it tries the candidates from nearest to farthest, moving the mesh and its offset
 * together and reverting when the move still clashes. Earlier meshes keep their moved copies, so
 * later meshes are tested against where those now sit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using MireVia.SharedRhino.Src;

namespace MireVia.PluginGrasshopper.Components.Meshes
{
    public class NaiveResolveMeshCollisions : DiversComponent
    {
        public NaiveResolveMeshCollisions()
            : base(
                "NaiveResolveMeshCollisions",
                "RC",
                "Moves meshes to the nearest candidate positions where their offset meshes do not collide with others.",
                "Meshes"
            )
        { }

        public override Guid ComponentGuid => new Guid("a2b8f191-97d2-428b-8a56-124dc6cd350e");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Meshes", "M", "Meshes to move.", GH_ParamAccess.list);
            pManager.AddMeshParameter("Offset Meshes", "MO", "Offset meshes used for clash detection (same order and count as M).", GH_ParamAccess.list);
            pManager.AddPointParameter("Start Positions", "P", "Initial positions for each mesh (same order and count as M).", GH_ParamAccess.list);
            pManager.AddPointParameter("Candidate Positions", "C", "Candidate positions for each mesh.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Tolerance", "T", "Clash tolerance. If omitted, the Rhino document tolerance is used.", GH_ParamAccess.item);
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Final Positions", "FP", "Final positions for meshes after clash resolution.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("OK", "OK", "For each mesh: true = placed without clashes, false = still clashing.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var meshes = new List<Mesh>();
            var offsetMeshes = new List<Mesh>();
            var initialPositions = new List<Point3d>();
            var candidatePositions = new List<Point3d>();
            double tolerance = 0.01;

            if (!DA.GetDataList(0, meshes)) return;
            if (!DA.GetDataList(1, offsetMeshes)) return;
            if (!DA.GetDataList(2, initialPositions)) return;
            if (!DA.GetDataList(3, candidatePositions)) return;
            if (!DA.GetData(4, ref tolerance))
            {
                tolerance = RhinoDocHelpers.GetDocTolerance(0.01);
            }

            int n = meshes.Count;
            // On any empty list the start positions are passed through as FP and OK is left unset.
            if (n == 0 || offsetMeshes.Count == 0 || initialPositions.Count == 0 || candidatePositions.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Meshes, offset meshes, positions and candidates must contain at least one element.");
                DA.SetDataList(0, initialPositions);
                return;
            }

            // Only M, MO and P must match in count; the candidate list may have any length and is
            // shared by every mesh.
            if (offsetMeshes.Count != n || initialPositions.Count != n)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "M, MO and P must all have the same number of items.");
                return;
            }

            // Entries change only when a mesh is moved to a candidate, so a mesh that is skipped,
            // already free or left unresolved reports its start position.
            var finalPositions = new List<Point3d>(initialPositions);
            var resultOk = new List<bool>(Enumerable.Repeat(false, n));

            // Duplicate meshes to avoid mutating inputs
            var currentMeshes = meshes.Select(m => m?.DuplicateMesh()).ToList();
            var currentOffsetMeshes = offsetMeshes.Select(m => m?.DuplicateMesh()).ToList();

            for (int i = 0; i < n; i++)
            {
                var mesh = currentMeshes[i];
                var offsetMesh = currentOffsetMeshes[i];
                // A null mesh or offset mesh is skipped and keeps OK false; a null mesh is also
                // ignored by the other meshes' clash checks.
                if (mesh == null || offsetMesh == null) continue;

                // 1. Check if current position is already non-clashing
                if (!MeshClashes(offsetMesh, currentMeshes, i, tolerance))
                {
                    resultOk[i] = true;
                    continue;
                }

                // 2. Otherwise, sort candidates by distance to current pos
                var currentPos = finalPositions[i];
                // Candidates are re-sorted by squared distance from this mesh's start. For
                // example, with a start of (0,0,0), the candidate (1,0,0) is tried before (5,0,0).
                candidatePositions = candidatePositions
                    .OrderBy(pt => pt.DistanceToSquared(currentPos))
                    .ToList();

                foreach (var candidate in candidatePositions)
                {
                    // Compute translation vector and apply to both mesh and offset mesh
                    var diff = candidate - currentPos;

                    // The translation assumes the mesh sits at its start position P. The mesh is
                    // the same object held in currentMeshes, so later clash checks by other meshes
                    // see it at its new place.
                    mesh.Translate(diff);
                    offsetMesh.Translate(diff);

                    // Check if clash is fixed
                    if (!MeshClashes(offsetMesh, currentMeshes, i, tolerance))
                    {
                        finalPositions[i] = candidate;
                        resultOk[i] = true;
                        break;
                    }

                    // If clashing, revert translation
                    mesh.Translate(-diff);
                    offsetMesh.Translate(-diff);
                }

                // Set final meshes to null if no free candidate found
                if (!resultOk[i])
                {
                    // A mesh with no free candidate is dropped from the collision set, so meshes
                    // after it are not blocked by it.
                    currentMeshes[i] = null!;
                    currentOffsetMeshes[i] = null!;
                }
            }

            DA.SetDataList(0, finalPositions);
            DA.SetDataList(1, resultOk);
        }

        /// <summary>
        /// Returns true at the first other mesh within tolerance of the offset mesh, and false for
        /// a null offset mesh. Only the offset of the mesh being placed is tested, against the
        /// plain meshes of the others.
        /// </summary>
        private static bool MeshClashes(Mesh? offsetMesh, List<Mesh> allMeshes, int selfIndex, double tolerance)
        {
            if (offsetMesh == null) return false;

            for (int j = 0; j < allMeshes.Count; j++)
            {
                if (j == selfIndex) continue;
                var other = allMeshes[j];
                if (other == null) continue;

                // The event cap of one is enough here, since only whether any clash exists
                // matters.
                var clashes = MeshClash.Search(offsetMesh, other, tolerance, 1);
                if (clashes != null && clashes.Length > 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

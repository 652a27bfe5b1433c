/*
 * Groups the planes of each tree branch into sub-branches, where two planes fall together only if
 * they carry the same key and lie within both the angle and the distance tolerance. Branch paths
 * come from the plane tree, joined by those of the key tree, and are visited in sorted order.
 * Within a branch, each plane is compared only with the first plane of each existing group, and
 * joins the first group that matches. Both outputs share the same paths, so planes and their
 * indices line up item by item.
 */
using MireVia.SharedRhino.Src;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MireVia.PluginGrasshopper.Components.Geometry
{
    /// <summary>
    /// Grasshopper component that groups Planes that are coplanar within a given tolerance.
    /// </summary>
    public class GroupCoplanarPlanes : DiversComponent
    {
        /// <summary>
        /// Constructor. Defines in the Grasshopper palette: component name and nickname, tooltip, category and subcategory.
        /// </summary>
        public GroupCoplanarPlanes()
            : base("Group Coplanar Planes", "GroupPlanes",
                  "Groups planes that are coplanar within a given tolerance and share matching keys.",
                  "Geometry")
        {
        }

        /// <summary>
        /// Unique GUID for the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d5f6e7a8-b9c0-4d1e-2f3a-4b5c6d7e8f9a");

        /// <summary>
        /// Registers input parameters for the GroupCoplanarPlanes component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter("Planes", "P", "Planes to group.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Keys", "K", "Optional keys. Only planes with the same key will be checked for coplanarity.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Tolerance", "T", "Tolerance for coplanarity check. If omitted, document tolerance is used.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angle Tolerance", "AT", "Angle tolerance in radians for comparing plane normals. If omitted, document angle tolerance is used.", GH_ParamAccess.item);

            // Only the planes are required; a missing key tree leaves every plane with an empty
            // key, so all of them are compared against each other.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        /// <summary>
        /// Registers output parameters for the GroupCoplanarPlanes component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("Grouped Planes", "GP", "Planes grouped into sub-branches based on original paths.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Grouped Indices", "GI", "Original indices of planes within each group.", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Core solve method that processes the inputs, computes the results, and sets the outputs.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Without any plane data the component stops and sets no outputs.
            if (!DA.GetDataTree(0, out GH_Structure<GH_Plane> inputPlanes)) return;
            _ = DA.GetDataTree(1, out GH_Structure<GH_String> inputKeys);
            // The 0.01 default only holds until the input check below, which swaps in the document
            // tolerance whenever no value is wired.
            double tolerance = 0.01;
            if (!DA.GetData(2, ref tolerance))
            {
                tolerance = RhinoDocHelpers.GetDocTolerance();
            }

            // The -1.0 is always replaced, either by the wired value or by the document angle
            // tolerance.
            double angleTolerance = -1.0;
            if (!DA.GetData(3, ref angleTolerance))
            {
                angleTolerance = RhinoDocHelpers.GetDocAngleTolerance();
            }

            var outPlanes = new GH_Structure<GH_Plane>();
            var outIndices = new GH_Structure<GH_Integer>();

            // Merge relevant paths from both input trees.
            var relevantPaths = new Dictionary<string, GH_Path>();
            // Keying by the path's string form lets a path that appears in both trees be stored
            // only once.
            foreach (var path in inputPlanes.Paths)
            {
                relevantPaths[path.ToString()] = path;
            }
            // A key tree with a single path adds no paths of its own; its one branch is instead
            // reused for every plane branch by the fallback below.
            if (inputKeys is not null && inputKeys.PathCount > 1)
            {
                foreach (var path in inputKeys.Paths)
                {
                    var key = path.ToString();
                    if (!relevantPaths.ContainsKey(key))
                    {
                        relevantPaths[key] = path;
                    }
                }
            }

            // Iterate over paths in a deterministic order.
            foreach (GH_Path p in relevantPaths.Values.OrderBy(p => p))
            {
                List<GH_Plane?> planes;

                if (inputPlanes.PathExists(p))
                {
                    planes = [.. inputPlanes.get_Branch(p).Cast<GH_Plane?>()];
                }
                else if (inputPlanes.PathCount == 1)
                {
                    // Fallback: treat everything as a single group when only one path exists.
                    planes = [.. inputPlanes.Branches[0].Cast<GH_Plane?>()];
                }
                else
                {
                    // A path that exists only in the key tree, while the plane tree has several
                    // paths, produces no output.
                    continue;
                }

                // An empty plane branch still gets one empty sub-branch, {p;0}, so the path stays
                // visible in both outputs.
                if (planes.Count == 0)
                {
                    GH_Path emptyPath = p.AppendElement(0);
                    outPlanes.EnsurePath(emptyPath);
                    outIndices.EnsurePath(emptyPath);
                    continue;
                }

                List<string?> keys = [];
                if (inputKeys is not null && inputKeys.DataCount > 0)
                {
                    List<GH_String?>? listKeys = null;
                    if (inputKeys.PathExists(p))
                    {
                        listKeys = [.. inputKeys.get_Branch(p).Cast<GH_String?>()];
                    }
                    else if (inputKeys.PathCount == 1)
                    {
                        // Fallback: treat everything as a single group when only one path exists.
                        listKeys = [.. inputKeys.Branches[0].Cast<GH_String?>()];
                    }

                    if (listKeys is not null)
                    {
                        // Null keys turn into empty strings, so they match each other and any
                        // missing keys.
                        keys = [.. listKeys.Select(k => k?.Value ?? string.Empty)];
                    }
                }

                // Padding with empty strings makes keys[i] valid for every plane; keys beyond the
                // plane count are ignored.
                while (keys.Count < planes.Count)
                {
                    keys.Add(string.Empty);
                }

                // These three lists run in parallel: entry j holds the first plane of group j, its
                // key, and the branch indices of all its members.
                var representativePlanes = new List<Plane>();
                var representativeKeys = new List<string>();
                var groups = new List<List<int>>();

                for (int i = 0; i < planes.Count; i++)
                {
                    var ghPlane = planes[i];

                    // Null planes join no group, so their indices are absent from both outputs.
                    if (ghPlane == null) continue;

                    var plane = ghPlane.Value;
                    var key = keys[i];

                    // Find matching representative
                    int matchIndex = -1;
                    for (int j = 0; j < representativePlanes.Count; j++)
                    {
                        if (representativeKeys[j] != key) continue;

                        // VectorAngle returns 0 to π, so planes with opposite normals only match
                        // when the angle tolerance reaches π. Example: a representative at the
                        // origin with normal Z, and a plane with normal Z and origin (5,3,0.005),
                        // gives angle 0 and distance 0.005; with tolerance 0.01 they match.
                        // Matching is not transitive: a plane close to a later member but not to
                        // the representative starts a new group.
                        if (Vector3d.VectorAngle(representativePlanes[j].Normal, plane.Normal) <= angleTolerance && Math.Abs(representativePlanes[j].DistanceTo(plane.Origin)) <= tolerance)
                        {
                            matchIndex = j;
                            break;
                        }
                    }

                    // A new group takes index representativePlanes.Count, which becomes its
                    // sub-branch number below.
                    if (matchIndex < 0)
                    {
                        // No match -> new representative and new group
                        representativePlanes.Add(plane);
                        representativeKeys.Add(key);
                        groups.Add([i]);
                    }
                    else
                    {
                        // Match -> add to existing group
                        groups[matchIndex].Add(i);
                    }
                }

                // Output in sub-branches on this path.
                for (int gi = 0; gi < groups.Count; gi++)
                {
                    // Groups are numbered in order of first appearance, so {p;0} always holds the
                    // group containing the first non-null plane.
                    GH_Path outPath = p.AppendElement(gi);
                    foreach (int idx in groups[gi])
                    {
                        outPlanes.Append(planes[idx], outPath);
                        // Indices count positions in the input branch, including skipped null
                        // items.
                        outIndices.Append(new GH_Integer(idx), outPath);
                    }
                }
            }

            DA.SetDataTree(0, outPlanes);
            DA.SetDataTree(1, outIndices);
        }
    }
}

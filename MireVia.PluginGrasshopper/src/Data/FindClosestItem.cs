/*
 * Ranks, for each search item, every comparable item of a paired object list and writes the ranked
 * items, their source indices and their distances to three trees that share paths and positions.
 * Branches of the two input trees are paired, each branch's items are indexed once as booleans,
 * numbers and normalized strings, and the type of each search value picks which index is ranked.
 * Ranked lists are cached per branch by typed search key, then cut by the optional Max Distance as
 * they are written. When a limit is set and nothing passes it, the single best match is still
 * written.
 */
using MireVia.Shared.Src;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MireVia.PluginGrasshopper.Components.Data
{
    /// <summary>
    /// For each search item, every comparable list item is ranked by distance, ties broken by
    /// index, and strings also by length difference.
    /// </summary>
    public class FindClosestItem : DiversComponent
    {
        public FindClosestItem() : base("FindClosestItem",
            "Closest",
            "For each search item, ranks all items in a list by closeness, supporting booleans, numbers and strings (Levenshtein distance). Results are sorted closest-first.",
            "Data"
        )
        { }

        /// <summary>
        /// This GUID identifies the component type in saved Grasshopper definitions, so changing it
        /// stops existing files from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9fb7de96-d88a-48a0-aa34-e4ca21a4faf7");

        /// <summary>
        /// The outputs are only booleans, numbers, strings, indices and distances, so there is
        /// nothing to draw in the viewport.
        /// </summary>
        public override bool IsPreviewCapable => false;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Object Lists", "L", "Lists of objects to search in.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Search Items", "S", "Items to search for.", GH_ParamAccess.tree);
            pManager.AddNumberParameter(
                "Max Distance",
                "M",
                "When provided, only results within this distance of the search item are returned. " +
                "If nothing is found within the given distance, the best match will be output.\n\n" +
                "For numbers it is the absolute difference.\n\n" +
                "For strings a value >= 1 is a raw edit distance (e.g. 2 = at most 2 character edits); " +
                "a value between 0 and 1 exclusive is a minimum similarity ratio " +
                "(e.g. 0.5 = at least 50% of the search term must match); " +
                "0 means exact match only.\n\n" +
                "When not connected, all results are returned sorted closest-first.",
                GH_ParamAccess.item
            );
            // When Max Distance is not connected, GetData leaves the NaN default in place.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The three outputs are parallel: the n-th entry of a search's branch in each tree
            // describes the same match.
            pManager.AddGenericParameter("Closest Items", "C", "Closest object(s) for each search item.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Closest Indices", "I", "Index/indices of the closest items in the corresponding source list.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Distance", "D", "Distance of each result to the search item (0 = exact match). Results are sorted closest-first.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!DA.GetDataTree<IGH_Goo>(0, out GH_Structure<IGH_Goo> objectListsTree)) return;
            if (!DA.GetDataTree<IGH_Goo>(1, out GH_Structure<IGH_Goo> searchItemsTree)) return;

            double maxDist = double.NaN;
            DA.GetData<double>(2, ref maxDist);
            // NaN marks "not connected"; a negative distance is treated the same, so all results
            // are returned.
            bool hasMaxDist = !double.IsNaN(maxDist) && maxDist >= 0.0;

            // With an empty input the component returns before setting any output.
            if (objectListsTree.DataCount == 0 || searchItemsTree.DataCount == 0) return;

            var treeItems = new DataTree<object>();
            var treeIndices = new DataTree<int?>();
            var treeDistances = new DataTree<double?>();

            // A single-branch tree is reused against every branch of the other input; otherwise
            // branches pair by position and extra branches are dropped.
            bool flattenObjectLists = objectListsTree.PathCount == 1;
            bool flattenSearchItems = searchItemsTree.PathCount == 1;
            int maxPaths = Math.Max(objectListsTree.PathCount, searchItemsTree.PathCount);

            for (int p = 0; p < maxPaths; p++)
            {
                int olPath = flattenObjectLists ? 0 : p;
                int siPath = flattenSearchItems ? 0 : p;

                // Example: with 2 object-list branches and 3 search branches, neither input is
                // single-branch, so p = 2 gives olPath 2, which is out of range, and the loop
                // stops.
                if (olPath >= objectListsTree.PathCount || siPath >= searchItemsTree.PathCount) break;

                // The output path follows the search tree when object lists are a single branch,
                // so results line up with the searches.
                var outputPath = flattenObjectLists ? searchItemsTree.Paths[siPath] : objectListsTree.Paths[olPath];
                var objectsList = objectListsTree.Branches[olPath];
                var searchItemsList = searchItemsTree.Branches[siPath];

                // Goo wrappers are unwrapped to their plain values, so the converters and the bool
                // type test below see the underlying data; null goo stays null.
                var objectValues = objectsList.Select(g => g?.ScriptVariable()).ToList();
                var searchValues = searchItemsList.Select(g => g?.ScriptVariable()).ToList();

                // Each item is indexed once per type. An item may appear in several of these
                // lists, but only the list matching the target type is searched.
                var boolEntries = objectValues
                    .Select((obj, idx) => new { val = DataHelpers.TryConvertToBool(obj), idx })
                    .Where(x => x.val.HasValue)
                    .Select(x => new { val = x.val!.Value, idx = x.idx })
                    .ToList();

                var numberEntries = objectValues
                    .Select((obj, idx) => new { val = DataHelpers.TryConvertToDouble(obj), idx })
                    .Where(x => x.val.HasValue)
                    .Select(x => new { val = x.val!.Value, idx = x.idx })
                    .ToList();

                // Every non-null item is also indexed as text through ToString, so a string search
                // can match numeric or boolean items by their text.
                var stringEntries = objectValues
                    .Select((obj, idx) => new { obj, idx })
                    .Where(x => x.obj != null)
                    .Select(x =>
                    {
                        // The original text is what is output; only the normalized form is used
                        // for distances.
                        var orig = x.obj!.ToString()!;
                        // Whitespace is removed and case folded so "Foo Bar" and "foobar" compare
                        // equal.
                        var norm = new string(orig.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
                        return new { orig, norm, idx = x.idx };
                    })
                    .ToList();

                // Results for repeated search values in a branch are computed once. Keys carry a
                // type prefix so true, 1 and "1" stay apart.
                var queryCache = new Dictionary<string, (List<object> Items, List<int> Indices, List<double> Distances)>();

                for (int s = 0; s < searchValues.Count; s++)
                {
                    var searchTarget = searchValues[s];
                    // Each search item gets its own branch, the output path with its position
                    // appended, for example {0} becomes {0;2} for the third search.
                    var searchPath = outputPath.AppendElement(s);

                    // The paths are created before any early continue, so a search that yields
                    // nothing still has an empty branch in every output and positions stay aligned
                    // with the search list.
                    treeItems.EnsurePath(searchPath);
                    treeIndices.EnsurePath(searchPath);
                    treeDistances.EnsurePath(searchPath);

                    bool isBoolTarget = false;
                    bool isNumberTarget = false;
                    bool targetBool = false;
                    double targetNumber = 0.0;
                    string? targetNorm = null;

                    // Only a real bool is a bool target; anything that converts to a number counts
                    // as numeric, and anything else as text.
                    if (searchTarget is bool boolValue)
                    {
                        isBoolTarget = true;
                        targetBool = boolValue;
                    }
                    else
                    {
                        var number = DataHelpers.TryConvertToDouble(searchTarget);
                        if (number.HasValue)
                        {
                            isNumberTarget = true;
                            targetNumber = number.Value;
                        }
                        else
                        {
                            var targetStr = searchTarget?.ToString();
                            // Null or blank text searches get an empty branch and no results.
                            if (string.IsNullOrWhiteSpace(targetStr)) continue;
                            // The target is normalized the same way as the string entries, so both
                            // sides of the distance are whitespace-free and lower case.
                            targetNorm = new string(targetStr.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
                        }
                    }

                    // The "R" format keeps the number's full precision, so close but different
                    // values never share a key.
                    string queryKey = isBoolTarget ? $"B:{(targetBool ? 1 : 0)}" : isNumberTarget ? "N:" + targetNumber.ToString("R", CultureInfo.InvariantCulture) : "S:" + targetNorm!;
                    if (!queryCache.TryGetValue(queryKey, out var cached))
                    {
                        var results = new List<object>();
                        var resultIndices = new List<int>();
                        var resultDistances = new List<double>();

                        if (isBoolTarget)
                        {
                            if (boolEntries.Count > 0)
                            {
                                // Distance is 0 for an equal value and 1 otherwise. Ordering by
                                // distance and then by index puts all matches first, each group in
                                // source order.
                                var sorted = from r in boolEntries
                                             let dist = r.val == targetBool ? 0.0 : 1.0
                                             orderby dist, r.idx
                                             select new { item = (object)r.val, idx = r.idx, dist = dist };
                                foreach (var r in sorted)
                                {
                                    results.Add(r.item);
                                    resultIndices.Add(r.idx);
                                    resultDistances.Add(r.dist);
                                }
                            }
                        }
                        else if (isNumberTarget)
                        {
                            if (numberEntries.Count > 0)
                            {
                                // Example: target 5 with items [7, 4, 5] gives distances 2, 1, 0,
                                // so the order is index 2, index 1, index 0.
                                var sorted = from r in numberEntries
                                             let dist = Math.Abs(r.val - targetNumber)
                                             orderby dist, r.idx
                                             select new { item = (object)r.val, idx = r.idx, dist = dist };
                                foreach (var r in sorted)
                                {
                                    results.Add(r.item);
                                    resultIndices.Add(r.idx);
                                    resultDistances.Add(r.dist);
                                }
                            }
                        }
                        else // string target
                        {
                            if (stringEntries.Count > 0)
                            {
                                int targetLen = targetNorm!.Length;
                                // Ties in distance go to the entry whose normalized length is
                                // closer to the target's, then to the lower index.
                                var sorted = from e in stringEntries
                                             let d = DataHelpers.DirectedSemiGlobalDistance(targetNorm!, e.norm)
                                             let lenDiff = Math.Abs(e.norm.Length - targetLen)
                                             orderby d, lenDiff, e.idx
                                             select new { orig = e.orig, idx = e.idx, dist = (double)d };
                                foreach (var r in sorted)
                                {
                                    results.Add(r.orig);
                                    resultIndices.Add(r.idx);
                                    resultDistances.Add(r.dist);
                                }
                            }
                        }

                        // The full ranked list is cached without applying the limit, since the
                        // limit is applied below each time the list is read.
                        cached = (results, resultIndices, resultDistances);
                        queryCache[queryKey] = cached;
                    }

                    // Counts the entries written for this search, so the best-match fallback below
                    // knows whether anything passed the limit.
                    int added = 0;
                    for (int i = 0; i < cached.Items.Count; i++)
                    {
                        if (hasMaxDist)
                        {
                            // For strings, a value < 1 is a similarity ratio (e.g. 0.5 = 50% must match).
                            double effectiveMaxDist = maxDist;
                            // targetNorm is set only for string targets, so numbers never use the
                            // ratio rule, and a limit of 0 or of 1 and above stays a raw distance.
                            if (targetNorm != null && maxDist > 0.0 && maxDist < 1.0)
                            {
                                // Example: a 10-character target with ratio 0.7 allows 10 * 0.3 =
                                // 3 edits.
                                effectiveMaxDist = targetNorm.Length * (1.0 - maxDist);
                            }
                            // Results are sorted, so the first one over the limit ends the loop.
                            if (cached.Distances[i] > effectiveMaxDist) break;
                        }

                        // Entries are appended in ranked order, so each output branch is sorted
                        // closest-first.
                        treeItems.Add(cached.Items[i], searchPath);
                        treeIndices.Add(cached.Indices[i], searchPath);
                        treeDistances.Add(cached.Distances[i], searchPath);
                        added++;
                    }

                    // When nothing is within the limit, the single best match is still returned.
                    if (hasMaxDist && added == 0 && cached.Items.Count > 0)
                    {
                        treeItems.Add(cached.Items[0], searchPath);
                        treeIndices.Add(cached.Indices[0], searchPath);
                        treeDistances.Add(cached.Distances[0], searchPath);
                    }
                }
            }

            // The outputs are set once, after every branch pair has been processed.
            DA.SetDataTree(0, treeItems);
            DA.SetDataTree(1, treeIndices);
            DA.SetDataTree(2, treeDistances);
        }
    }
}

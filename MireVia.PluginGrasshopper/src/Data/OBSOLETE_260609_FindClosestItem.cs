/*
 * Matches each search item against a list of objects and outputs every entry tied for the smallest
 * distance, with its source index and whether it is an exact match. Booleans match by equality,
 * numbers by absolute difference, and other values by SemiGlobalDistance on text with whitespace
 * removed and lowercased. SolveInstance pairs branches of the two trees and builds typed entry
 * lists once per branch. Each search item is classified and its result is cached per branch under
 * a key built from its kind and value. Each search item gets its own output sub-branch, which may
 * hold several tied results or none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MireVia.Shared.Src;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using DataTree = Grasshopper.DataTree<object>;

#pragma warning disable CS0618 // Type or member is obsolete

namespace MireVia.PluginGrasshopper.Components.Data;

public class OBSOLETE_260609_FindClosestItem : DiversComponent
{
  [Obsolete("This component is obsolete.", error: false)]
  public OBSOLETE_260609_FindClosestItem() : base("FindClosestItem", "Closest",
    "For each search item, finds the closest match in a list, supporting booleans, " +
    "numbers and strings (Levenshtein distance).", "Data") { }

  public override GH_Exposure Exposure => GH_Exposure.hidden;
  public override Guid ComponentGuid => new("258b9851-05a0-4460-a400-609e40218d3e");

  protected override void RegisterInputParams(GH_InputParamManager pManager)
  {
    pManager.AddGenericParameter("Object Lists", "L", "Lists of objects to search in.", GH_ParamAccess.tree);
    pManager.AddGenericParameter("Search Items", "S", "Items to search for.", GH_ParamAccess.tree);
  }

  protected override void RegisterOutputParams(GH_OutputParamManager pManager)
  {
    pManager.AddGenericParameter("Closest Items", "C", "Closest object(s) for each search item.", GH_ParamAccess.tree);
    pManager.AddIntegerParameter("Closest Indices", "I",
      "Index/indices of the closest items in the corresponding source list.", GH_ParamAccess.tree);
    pManager.AddBooleanParameter("Identical", "Id",
      "True when the closest item is an exact match (distance 0).",
      GH_ParamAccess.tree);
  }

  protected override void SolveInstance(IGH_DataAccess DA)
  {
    if (!DA.GetDataTree(0, out GH_Structure<IGH_Goo> listsTree))
    {
      return;
    }

    if (!DA.GetDataTree(1, out GH_Structure<IGH_Goo> itemsTree))
    {
      return;
    }

    if (listsTree.DataCount == 0 || itemsTree.DataCount == 0)
    {
      return;
    }

    DataTree resultsTree = new();
    DataTree<int?> indicesTree = new();
    DataTree<bool?> identicalTree = new();

    // A tree with a single branch is reused on every pass. For example, a lists tree with 1 branch
    // and an items tree with 3 branches searches list branch 0 once for each of the 3 item
    // branches. Otherwise branches pair up by position.
    bool listsAllBranch0 = listsTree.PathCount == 1;
    bool itemsAllBranch0 = itemsTree.PathCount == 1;
    int maxBranches = Math.Max(listsTree.PathCount, itemsTree.PathCount);
    for (int b = 0; b < maxBranches; b++)
    {
      int listsBranchIndex = listsAllBranch0 ? 0 : b;
      int itemsBranchIndex = itemsAllBranch0 ? 0 : b;

      // This only triggers when both trees have several branches but different counts. With 3 and
      // 5 branches, the loop stops at b = 3, so branches 3 and 4 of the longer tree produce no
      // output.
      if (listsBranchIndex >= listsTree.PathCount || itemsBranchIndex >= itemsTree.PathCount)
      {
        break;
      }

      // Output paths follow whichever tree has real branching: the items tree when the lists tree
      // is single-branch, otherwise the lists tree.
      GH_Path branchPath = listsAllBranch0 ? itemsTree.Paths[itemsBranchIndex] : listsTree.Paths[listsBranchIndex];
      List<IGH_Goo> branch = listsTree.Branches[listsBranchIndex];
      List<IGH_Goo> searchItems = itemsTree.Branches[itemsBranchIndex];

      List<object?> items = branch.Select(g => g?.ScriptVariable()).ToList();
      List<object?> searchItemsObj = searchItems.Select(g => g?.ScriptVariable()).ToList();

      // Each entry keeps its position in the source list so outputs can report it. One item can
      // land in several of these lists, since the string list takes every non-null item regardless
      // of type.
      List<(bool value, int idx)> boolEntries = [.. items.Select((obj, idx) => (val: obj.TryConvertToBool(), idx))
          .Where(x => x.val.HasValue)
          .Select(x => (x.val!.Value, x.idx))];
      List<(double value, int idx)> numberEntries = [.. items.Select((obj, idx) => (val: obj.TryConvertToDouble(), idx))
          .Where(x => x.val.HasValue)
          .Select(x => (x.val!.Value, x.idx))];
      List<(string orig, string norm, int idx)> stringEntries = [.. items.Select((obj, idx) => (obj, idx))
          .Where(x => x.obj != null)
          .Select(x =>
          {
            string orig = x.obj!.ToString()!;
            // Removes all whitespace and lowercases, so "Wall Type A" becomes "walltypea". This
            // must stay identical to the search normalization below, or the identical check
            // compares differently shaped strings.
            string norm = new([.. orig.Where(c => !char.IsWhiteSpace(c))]);
            return (orig, norm.ToLowerInvariant(), x.idx);
          })];

      // The cache is rebuilt per branch because the entry lists differ between branches. The
      // prefixes keep kinds apart, so true ("B:1") and 1 ("N:1") never share a result.
      Dictionary<string, (List<object?> outputs, List<int> indices, List<bool> identicals)> searchCache = [];

      for (int j = 0; j < searchItemsObj.Count; j++)
      {
        object? searchObj = searchItemsObj[j];
        // The path {branchPath;j} is created even when the item is unsupported or matches nothing.
        // This keeps output sub-branches aligned one-to-one with search items, as empty branches
        // where needed.
        GH_Path path = branchPath.AppendElement(j);
        resultsTree.EnsurePath(path);
        indicesTree.EnsurePath(path);
        identicalTree.EnsurePath(path);

        bool isBool = false;
        bool isNum = false;
        bool isStr = false;
        bool searchBool = false;
        double searchNumber = 0;
        string? searchNorm = null;

        // Only a real bool is searched as a boolean; anything else tries number first, then text.
        if (searchObj is bool boolValue)
        {
          isBool = true;
          searchBool = boolValue;
        }
        else
        {
          double? number = searchObj.TryConvertToDouble();
          if (number.HasValue)
          {
            isNum = true;
            searchNumber = number.Value;
          }
          else
          {
            string? str = searchObj?.ToString();
            // Null or whitespace-only items cannot be normalized, so they get a warning and an
            // empty branch.
            if (!string.IsNullOrWhiteSpace(str))
            {
              isStr = true;
              searchNorm = new string([.. str!.Where(c => !char.IsWhiteSpace(c))]).ToLowerInvariant();
            }
            else
            {
              AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"Unsupported search item at {j}: '{str ?? "null"}'. Returns empty.");
              continue;
            }
          }
        }

        // The "R" format round-trips, so distinct doubles get distinct keys. For example, 2.5
        // gives "N:2.5" regardless of the current culture.
        string searchKey = isBool ? $"B:{(searchBool ? 1 : 0)}" : isNum ? "N:" + searchNumber.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : "S:" + searchNorm;

        if (!searchCache.TryGetValue(searchKey, out (List<object?> outputs, List<int> indices, List<bool> identicals) cached))
        {
          List<object?> outputs = [];
          List<int> indices = [];
          List<bool> identicals = [];

          if (isBool)
          {
            // No distance is involved: every entry equal to the search value is returned, or none
            // if none is equal.
            foreach ((bool value, int idx) in boolEntries)
            {
              if (value == searchBool)
              {
                outputs.Add(value);
                indices.Add(idx);
                identicals.Add(true);
              }
            }
          }
          else if (isNum)
          {
            // The first pass finds the minimum distance and the second collects every entry at
            // exactly that distance, so ties are all output. Searching 5 in [4, 6, 9] returns 4
            // and 6, both with identical false.
            if (numberEntries.Count > 0)
            {
              double minDistance = double.PositiveInfinity;
              for (int i = 0; i < numberEntries.Count; i++)
              {
                double distance = Math.Abs(numberEntries[i].value - searchNumber);
                if (distance < minDistance)
                {
                  minDistance = distance;
                }
              }

              for (int i = 0; i < numberEntries.Count; i++)
              {
                (double value, int idx) = numberEntries[i];
                double distance = Math.Abs(value - searchNumber);
                if (distance == minDistance)
                {
                  outputs.Add(value);
                  indices.Add(idx);
                  identicals.Add(distance == 0);
                }
              }
            }
          }
          else if (isStr)
          {
            if (stringEntries.Count > 0)
            {
              int minDistance = int.MaxValue;
              // Distances are stored so the second pass can collect ties without recomputing the
              // edit distance.
              int[] distances = new int[stringEntries.Count];
              for (int i = 0; i < stringEntries.Count; i++)
              {
                (_, string comparisonStr, _) = stringEntries[i];
                int d = SemiGlobalDistance(comparisonStr, searchNorm!);
                distances[i] = d;
                if (d < minDistance)
                {
                  minDistance = d;
                }
              }

              for (int i = 0; i < stringEntries.Count; i++)
              {
                if (distances[i] != minDistance)
                {
                  continue;
                }

                (string orig, string norm, int idx) = stringEntries[i];
                outputs.Add(orig);
                indices.Add(idx);
                // A distance of 0 does not by itself mean identical. For "wall" against "walltype"
                // the distance is 0, because trailing characters are free, but the flag is false.
                identicals.Add(norm == searchNorm);
              }
            }
          }

          cached = (outputs, indices, identicals);
          searchCache[searchKey] = cached;
        }

        // A cached result is copied into the current item's path, so duplicate search items get
        // the same outputs.
        for (int i = 0; i < cached.outputs.Count; i++)
        {
          resultsTree.Add(cached.outputs[i], path);
          indicesTree.Add(cached.indices[i], path);
          identicalTree.Add(cached.identicals[i], path);
        }
      }
    }

    DA.SetDataTree(0, resultsTree);
    DA.SetDataTree(1, indicesTree);
    DA.SetDataTree(2, identicalTree);
  }

  /// <summary>
  /// Semi-global edit distance: the shorter string must be matched in full, while characters of the
  /// longer string before and after the matched region cost nothing.
  /// </summary>
  public static int SemiGlobalDistance(string needle, string haystack)
  {
    if (needle == null)
    {
      throw new ArgumentNullException(nameof(needle));
    }
    if (haystack == null)
    {
      throw new ArgumentNullException(nameof(haystack));
    }

    // Swapping makes the result independent of argument order; the shorter string is always the
    // one that must be matched in full.
    if (needle.Length > haystack.Length)
    {
      (needle, haystack) = (haystack, needle);
    }

    int n = needle.Length;
    int m = haystack.Length;
    // An empty string matches no region, so every character of the other one is an edit.
    if (n == 0)
    {
      return m;
    }

    int[] previous = new int[m + 1];
    int[] current = new int[m + 1];
    for (int j = 0; j <= m; j++)
    {
      // A zero first row lets the match start at any haystack position, so a skipped haystack
      // prefix costs nothing.
      previous[j] = 0;
    }

    for (int i = 1; i <= n; i++)
    {
      // Matching i needle characters against an empty haystack prefix costs i deletions.
      current[0] = i;
      for (int j = 1; j <= m; j++)
      {
        int cost = needle[i - 1] == haystack[j - 1] ? 0 : 1;
        int gapCost = Math.Min(previous[j] + 1, current[j - 1] + 1); // delete from needle / skip a haystack char
        current[j] = Math.Min(gapCost, previous[j - 1] + cost); // substitute / exact match
      }
      (previous, current) = (current, previous);
    }

    // After the final swap, previous holds the last row. Taking its minimum lets the match end
    // anywhere, so a trailing haystack suffix is free. For example, "wall" in "xwallx" gives 0,
    // and "wbll" in "xwallx" gives 1.
    int min = int.MaxValue;
    for (int j = 0; j <= m; j++)
    {
      if (previous[j] < min)
      {
        min = previous[j];
      }
    }
    return min;
  }
}
#pragma warning restore CS0618 // Type or member is obsolete

using MireVia.Shared.Src;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MireVia.PluginGrasshopper.Components.Data
{
	[Obsolete("This component is obsolete.", false)]
	public class OBSOLETE_251215_FindClosestItem : DiversComponent
	{
		public OBSOLETE_251215_FindClosestItem()
			: base(
				"FindClosestItem",
				"Closest",
				"For each search item, finds the closest match in a list, supporting booleans, numbers and strings (Levenshtein distance).",
				"Data")
		{
		}

		public override GH_Exposure Exposure => GH_Exposure.hidden;
		public override Guid ComponentGuid => new Guid("a9554a80-4688-4f6a-8ce9-fdbcd83c9108");

		protected override void RegisterInputParams(GH_InputParamManager pManager)
		{
			pManager.AddGenericParameter("Object Lists", "L", "Lists of objects to search in.", GH_ParamAccess.list);
			pManager.AddGenericParameter("Search Items", "S", "Items to search for.", GH_ParamAccess.list);
		}

		protected override void RegisterOutputParams(GH_OutputParamManager pManager)
		{
			pManager.AddGenericParameter("Closest Items", "C", "Closest object(s) for each search item.", GH_ParamAccess.list);
			pManager.AddIntegerParameter("Closest Indices", "I", "Index/indices of the closest items in the corresponding source list.", GH_ParamAccess.list);
			pManager.AddBooleanParameter("Identical", "Id", "True when the closest item is an exact match (distance 0).", GH_ParamAccess.list);
		}

		protected override void SolveInstance(IGH_DataAccess DA)
		{
			// Read list inputs as Grasshopper goos
			var listGoosRaw = new List<IGH_Goo>();
			var searchGoosRaw = new List<IGH_Goo>();
			if (!DA.GetDataList(0, listGoosRaw)) return;
			if (!DA.GetDataList(1, searchGoosRaw)) return;

			// If either list is empty, no outputs are set at all.
			if (listGoosRaw.Count == 0 || searchGoosRaw.Count == 0) return;

			// Outputs
			var outputs = new List<object>();
			var outputIndices = new List<int?>();
			var outputIdentical = new List<bool>();

			// Convert goos to script values
			var listVals = listGoosRaw.Select(g => g?.ScriptVariable()).ToList();
			var searchVals = searchGoosRaw.Select(g => g?.ScriptVariable()).ToList();

			// Typed source lists for fast comparisons
			var boolList = listVals.Select((obj, idx) => new { val = DataHelpers.TryConvertToBool(obj), idx }).Where(x => x.val.HasValue).Select(x => new { value = x.val.Value, idx = x.idx }).ToList();
			var numList = listVals.Select((obj, idx) => new { val = DataHelpers.TryConvertToDouble(obj), idx }).Where(x => x.val.HasValue).Select(x => new { value = x.val.Value, idx = x.idx }).ToList();
			// For strings, keep normalized (no whitespace, lowercase) values for faster Levenshtein
			var stringList = listVals.Select((obj, idx) => new { obj, idx })
				.Where(x => x.obj != null)
				.Select(x => {
					string orig = x.obj.ToString();
					// Normalize: remove whitespace, ToLowerInvariant
					string normalized = new string(orig.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
					return new { orig, norm = normalized, idx = x.idx };
				}).ToList();

			// Cache results per normalized search item to avoid redundant Levenshtein computations
			var cache = new Dictionary<string, (List<object> objs, List<int> idxs, List<bool> identicals)>();

			for (int i = 0; i < searchVals.Count; i++)
			{
				var search = searchVals[i];

				// Determine item type
				bool searchBool = false;
				bool searchNum = false;
				bool searchBoolVal = false;
				double searchNumVal = 0;
				string searchStrNorm = null;

				// Bool is tested first, so true and false are never compared as numbers.
				if (search is bool b)
				{
					searchBool = true;
					searchBoolVal = b;
				}
				else
				{
					var numTry = DataHelpers.TryConvertToDouble(search);
					if (numTry.HasValue)
					{
						searchNum = true;
						searchNumVal = numTry.Value;
					}
					else
					{
						if (search is string s && !string.IsNullOrWhiteSpace(s))
						{
							// Remove whitespace characters (space, tab, newline, etc.)
							searchStrNorm = new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
						}
					}
				}

				// If the search item is not a bool, number or non-blank string, return null and null index
				if (!searchBool && !searchNum && searchStrNorm == null)
				{
					// Unsupported items add a false Identical entry, so the three outputs stay in step.
					outputs.Add(null);
					outputIndices.Add(null);
					outputIdentical.Add(false);
					AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Unsupported search item at {i}: '{(search?.ToString() ?? "null")}'. Returns null.");
					continue;
				}

				// Build a cache key for this search item (bool -> "B:", number -> "N:", string -> "S:")
				string searchKey;
				// Keys carry a type prefix so that a bool, a number and a string with the same
				// text never share a cache entry. "R" keeps doubles exact when written as text.
				if (searchBool) searchKey = "B:" + (searchBoolVal ? 1 : 0);
				else if (searchNum) searchKey = "N:" + searchNumVal.ToString("R", CultureInfo.InvariantCulture);
				else searchKey = "S:" + searchStrNorm;

				if (!cache.TryGetValue(searchKey, out var cached))
				{
					var resultObjects = new List<object>();
					var resultIndices = new List<int>();
					var resultIdentical = new List<bool>();

					if (searchBool)
					{
						// Return all boolean matches with index
						foreach (var item in boolList)
						{
							// Every equal bool is returned, so one search item can add several
							// outputs.
							if (item.value == searchBoolVal)
							{
								resultObjects.Add(item.value);
								resultIndices.Add(item.idx);
								resultIdentical.Add(true);
							}
						}
					}
					else if (searchNum)
					{
						if (numList.Count > 0)
						{
							// Find min distance
							double minDist = double.PositiveInfinity;
							for (int j = 0; j < numList.Count; j++) {
								double d = Math.Abs(numList[j].value - searchNumVal);
								if (d < minDist) minDist = d;
							}

							// This is a second pass because ties are returned too: searching 5 in
							// [4, 6] returns both values, with Identical false.
							for (int j = 0; j < numList.Count; j++) {
								double d = Math.Abs(numList[j].value - searchNumVal);
								if (d == minDist) {
									resultObjects.Add(numList[j].value);
									resultIndices.Add(numList[j].idx);
									resultIdentical.Add(d == 0);
								}
							}
						}
					}
					else // strings
					{
						if (stringList.Count > 0)
						{
							// Compute minimal Levenshtein distance with early termination:
							// each distance is computed only up to the current minimum
							int minDist = int.MaxValue;
							var distances = new int[stringList.Count];

							// First pass: compute distances
							for (int j = 0; j < stringList.Count; j++)
							{
								// minDist starts at int.MaxValue, so the first distance is
								// computed in full. Later ones return int.MaxValue once they go
								// past the best distance so far.
								int d = LevenshteinWithThreshold(stringList[j].norm, searchStrNorm, minDist);
								distances[j] = d;
								if (d < minDist) minDist = d;
							}

							// Second pass: collect all matches with the minimal distance
							for (int j = 0; j < stringList.Count; j++) {
								// Strings cut off early hold int.MaxValue, so they can match here
								// only if every string was cut off.
								if (distances[j] == minDist) {
									resultObjects.Add(stringList[j].orig);
									resultIndices.Add(stringList[j].idx);
									resultIdentical.Add(minDist == 0);
								}
							}
						}
					}

					cached = (resultObjects, resultIndices, resultIdentical);
					cache[searchKey] = cached;
				}

				// Add cached results for this search item
				outputs.AddRange(cached.objs);
				outputIndices.AddRange(cached.idxs.Select(idx => (int?)idx));
				outputIdentical.AddRange(cached.identicals);
			}

			DA.SetDataList(0, outputs);
			DA.SetDataList(1, outputIndices);
			DA.SetDataList(2, outputIdentical);
		}

		/// <summary>
		/// This returns the exact distance when it is at most threshold; otherwise it returns
		/// int.MaxValue. Only two rows are kept, so memory grows with b's length.
		/// </summary>
		private static int LevenshteinWithThreshold(string a, string b, int threshold)
		{
			if (a == null) throw new ArgumentNullException(nameof(a));
			if (b == null) throw new ArgumentNullException(nameof(b));
			if (threshold < 0) throw new ArgumentOutOfRangeException(nameof(threshold), "Threshold must be non-negative.");

			int lenA = a.Length;
			int lenB = b.Length;

			// If length difference alone exceeds threshold, distance is at least greater than threshold
			if (Math.Abs(lenA - lenB) > threshold) return int.MaxValue;

			var prev = new int[lenB + 1];
			var curr = new int[lenB + 1];

			for (int j = 0; j <= lenB; j++) prev[j] = j;

			for (int i = 1; i <= lenA; i++)
			{
				curr[0] = i;
				int minInRow = i;

				for (int j = 1; j <= lenB; j++)
				{
					int cost = (a[i - 1] == b[j - 1]) ? 0 : 1;
					int v = Math.Min(Math.Min(prev[j] + 1, curr[j - 1] + 1), prev[j - 1] + cost);
					curr[j] = v;
					// No later row can fall below this row's minimum, so a row entirely over
					// threshold proves the final distance is over it too.
					if (v < minInRow) minInRow = v;
				}

				// If the minimal value in this row already exceeds the threshold, terminate early
				if (minInRow > threshold) return int.MaxValue;

				// swap rows
				var tmp = prev;
				prev = curr;
				curr = tmp;
			}

			// After the last swap, prev holds the final row, so its last cell is the full
			// distance.
			return prev[lenB];
		}
	}
}

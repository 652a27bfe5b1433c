using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MireVia.Shared.Src;

/// <summary>
/// Pure data-conversion, string-distance and generic-list helpers used across Divers.
/// None of these depend on UI, IO or shared state.
/// </summary>
public static class DataHelpers
{
	/// <summary>
	/// Conservative bool coercion. Accepts already-bool inputs, string "true"/"false"
	/// (case-insensitive, trimmed), and anything that TryConvertToDouble
	/// accepts, numeric strings included (non-zero == true). Returns null for anything else.
	/// </summary>
	public static bool? TryConvertToBool(this object? obj)
	{
		if (obj == null) return null;
		if (obj is bool b) return b;
		if (obj is string s)
		{
			// Trimming and lower-casing lets " TRUE " and "False" match.
			string trimmed = s.Trim().ToLowerInvariant();
			if (trimmed == "true")  return true;
			if (trimmed == "false") return false;
		}
		var asDouble = TryConvertToDouble(obj);
		// This is reached for strings other than true/false and for boxed numbers, so "1" gives
		// true and "0" gives false.
		if (asDouble.HasValue) return asDouble.Value != 0.0;
		return null;
	}

	/// <summary>
	/// Boxed numeric / numeric string -> double, or null if the value isn't coercible.
	/// Uses InvariantCulture for all conversions so results are stable across regional settings.
	/// </summary>
	public static double? TryConvertToDouble(this object? obj)
	{
		try
		{
			if (obj is IConvertible conv)
			{
				switch (conv.GetTypeCode())
				{
					case TypeCode.Decimal:
					case TypeCode.Double:
					case TypeCode.Single:
					case TypeCode.Int16:
					case TypeCode.Int32:
					case TypeCode.Int64:
					case TypeCode.UInt16:
					case TypeCode.UInt32:
					case TypeCode.UInt64:
					case TypeCode.SByte:
					case TypeCode.Byte:
						// Bool and char type codes are absent, so they fall through to null. Large
						// Int64, UInt64 and Decimal values may lose precision as a double.
						return conv.ToDouble(CultureInfo.InvariantCulture);
					case TypeCode.String:
						string s = (string)obj;
						if (double.TryParse(s,
							NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
							CultureInfo.InvariantCulture,
							out double d))
							return d;
						// A string that fails to parse leaves the switch and returns null.
						break;
				}
			}
		}
		catch
		{
			// Coercion should never propagate; treat any failure as "not coercible".
		}
		return null;
	}

	/// <summary>
	/// One-direction (asymmetric) semi-global edit distance of <paramref name="searchTerm"/>
	/// against <paramref name="candidate"/>.
	///
	/// Skipping leading candidate characters costs 0.01 each; skipping search-term characters
	/// costs 1.0 each. Insertions and deletions cost 1.0. Distinct characters cost 1.0. Equal
	/// characters cost 0 when they start either string or continue a run of equal characters,
	/// and 0.5 otherwise, so contiguous matches are preferred.
	///
	/// The final score is the minimum across the last row, where each column is charged 0.01 per
	/// candidate character left unconsumed after it.
	/// </summary>
	public static double DirectedSemiGlobalDistance(string searchTerm, string candidate)
	{
		// Null inputs throw rather than score, so callers must filter nulls before ranking.
		if (searchTerm == null) throw new ArgumentNullException(nameof(searchTerm));
		if (candidate  == null) throw new ArgumentNullException(nameof(candidate));

		int m = searchTerm.Length;
		int n = candidate.Length;

		// An empty search term only pays for skipping the candidate.
		if (m == 0)
			return 0.01 * n;

		// prev = D[0, *] = 0.01 * j ; curr = D[1, *] computed below
		double[] prev = new double[n + 1];
		double[] curr = new double[n + 1];
		for (int j = 0; j <= n; j++)
			prev[j] = 0.01 * j;

		for (int i = 1; i <= m; i++)
		{
			// Column 0 means no candidate characters consumed yet, so the first i search
			// characters are each skipped at 1.0.
			curr[0] = i;
			for (int j = 1; j <= n; j++)
			{
				// This checks whether the previous pair of characters matched, so a match
				// continuing a run costs 0. Testing i == 1 or j == 1 first keeps index i - 2 or j
				// - 2 from going below zero.
				bool onBoundary = (i == 1) || (j == 1) || (searchTerm[i - 2] == candidate[j - 2]);
				double cost = (searchTerm[i - 1] == candidate[j - 1])
					? (onBoundary ? 0.0 : 0.5)
					: 1.0;
				// Example: "ab" against "xab" scores 0.01. Skipping 'x' costs 0.01, and 'a' then
				// 'b' match in a run at 0.
				curr[j] = Math.Min(
					Math.Min(prev[j] + 1.0, curr[j - 1] + 1.0),
					prev[j - 1] + cost);
			}
			(prev, curr) = (curr, prev);
		}

		// Score: take the minimum across the last row, where each column is charged for the
		// candidate characters remaining after it.
		double best = double.MaxValue;
		for (int j = 0; j <= n; j++)
		{
			// After the final swap, prev holds the last row. Trailing candidate characters cost
			// 0.01 each, so a match at the candidate's end beats the same match earlier.
			double score = prev[j] + ((n - j) * 0.01);
			if (score < best)
				best = score;
		}

		return best;
	}

	// ==================== Cleaning / quoting ====================

	/// <summary>
	/// Sanitise an option token. Replaces single quotes with double quotes, then replaces
	/// any '$' outside a double-quoted span with '_'.
	/// </summary>
	public static string CleanString(string input)
	{
		if (string.IsNullOrEmpty(input))
			return string.Empty;

		// Single quotes become double quotes before the scan, so they also open and close
		// protected spans. An unmatched quote keeps every later '$' unchanged.
		input = input.Replace("'", "\"");
		var sb = new StringBuilder();
		bool inDoubleQuotes = false;

		for (int i = 0; i < input.Length; i++)
		{
			char c = input[i];
			if (c == '"')
			{
				inDoubleQuotes = !inDoubleQuotes;
				sb.Append(c);
			}
			else if (c == '$' && !inDoubleQuotes)
				sb.Append('_');
			else
				sb.Append(c);
		}
		return sb.ToString();
	}

	/// <summary>
	/// Does this string look like an array literal, e.g. "[1;2;3]"? This is a pure shape
	/// test on the trimmed string: it must start with '[' and end with ']'.
	/// </summary>
	public static bool IsArrayLiteral(string s)
	{
		if (string.IsNullOrWhiteSpace(s))
			return false;
		s = s.Trim();
		// "[]" counts as an array literal, while a lone "[" fails the length check.
		return s.Length >= 2 && s[0] == '[' && s[s.Length - 1] == ']';
	}

	/// <summary>
	/// Return list[i] when i is within range, list[0] when i &lt;= 0,
	/// and list[^1] when i &gt;= list.Count. Defensive wrapping for callers iterating with a
	/// fixed positional index over user-supplied lists.
	/// </summary>
	public static T ItemAtOrLast<T>(IList<T> list, int i)
	{
		if (list == null) throw new ArgumentNullException(nameof(list));
		if (list.Count == 0) throw new ArgumentException("List must not be empty.", nameof(list));
		// Negative indices clamp to the first item, just as oversized ones clamp to the last.
		if (i <= 0) return list[0];
		if (i < list.Count) return list[i];
		return list[list.Count - 1];
	}
}

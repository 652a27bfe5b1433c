/*
 * Evaluates text expressions for a Grasshopper component, where each expression is paired with a
 * variable name, and returns a result tree with the same paths as the Expressions input. When
 * Values is empty, each expression branch goes to SolveBranch, where expressions use each other's
 * results by name and are resolved over repeated passes until no pass makes progress. When Values
 * has items, all inputs are flattened, each distinct (expression, parent, flag) triple is
 * evaluated once against the given values, and the results are copied back to every path and index
 * that used it. Array literals are split into top-level items by SplitTopLevelArrayItems, each
 * item is evaluated by TryEvalWithEnv against a name-to-variant map, and the list is serialized to
 * JSON. Any failure returns the original expression text. GetString, GetBool and GetBranchStrings
 * let shorter input trees stand in for every expression branch.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Expressions;
using System.Linq;
using Newtonsoft.Json;
using MireVia.PluginGrasshopper.Components;
using Grasshopper;
using MireVia.Shared.Src;

namespace MireVia.PluginGrasshopper.Components.Data
{
    /// <summary>
    /// Both routes give back one output item per expression item. Nulls stay null, and unresolved
    /// items return their own text.
    /// </summary>
    public class SolveExpressions : DiversComponent
    {
        /// <summary>
        /// Grasshopper uses this id to find the component in saved definitions, so it must stay
        /// constant once documents use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("38f42ecc-5794-4e86-a99f-cf61f67fbfa6");
        /// <summary>
        /// Text given to a dependency variant in the Values route when the Values item at that
        /// variable's index is null.
        /// </summary>
        private const string NOT_SOLVED = "NOT_SOLVED";

        /// <summary>
        /// Passes the name, the nickname, the description the user sees and the "Data" label to the
        /// base constructor.
        /// </summary>
        public SolveExpressions()
            : base("SolveExpressions", "Exp",
                "Evaluate interdependent Grasshopper expressions with optional explicit values.\n" +
                "\n" +
                "General Rules:\n" +
                "- Expressions may reference other variables, forming dependency chains.\n" +
                "- Array results are returned as JSON (e.g. \"[1,2,3]\").\n" +
                "- If an expression cannot be resolved (missing dependencies, invalid syntax), the original text is returned unchanged.",
                  "Data")
        { }

        /// <summary>
        /// SolveInstance reads these inputs by position (0 Variables, 1 Values, 2 Expressions, 3
        /// Parents, 4 Require Variables), so reordering them means changing every index there and
        /// in the Optional lines.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Variables", "Var",
                "List of variable names (one per expression).\n" +
                "• '$' is treated as '_' (when outside of quotes)\n" +
                "• Names must be unique.", GH_ParamAccess.list);

            pManager.AddTextParameter("Values", "Val",
                "Optional explicit values for Variables.\n" +
                "• Must match the number of Variables.\n" +
                "• If empty, the values are computed from Expressions instead.", GH_ParamAccess.list);
            // Index 1 is the Values input registered just above. Leaving it empty is what picks
            // the branch-wise route in SolveInstance.
            pManager[1].Optional = true;

            pManager.AddTextParameter("Expressions", "Expr",
                "Expressions to evaluate (one per variable).\n" +
                "Supports:\n" +
                "• Normal Grasshopper expression syntax\n" +
                "• Strings using \"text\" or 'text'. Single quotes are automatically converted to double.\n" +
                "• Array literals: [a, 2*b, \"x\"] - Each array item is evaluated independently.",
                GH_ParamAccess.list);

            pManager.AddTextParameter("Parents", "Par",
                "Optional per-expression scope suffix.\n" +
                "If provided, identifiers may resolve to variables named 'name_Parent'.\n" +
                "Length must match Expressions if used.", GH_ParamAccess.list);
            pManager[3].Optional = true;

            // Declared with list access, but SolveInstance reads it as a tree through GetDataTree
            // and GetBool.
            pManager.AddBooleanParameter("Require Variables", "ReqVar",
                "If true, expressions that contain no recognized variable references are returned as literal text instead of being evaluated.\n" +
                "For example \"1978-2011\" will not be evaluated as a mathematical difference because it does not contain a variable.",
                GH_ParamAccess.list);
            pManager[4].Optional = true;

        }

        /// <summary>
        /// Tree access lets the output copy the Expressions tree's paths and branch sizes.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Result", "R",
                "Result of evaluated expressions. Arrays are returned as JSON strings; scalars as native .NET types when possible.",
                GH_ParamAccess.tree);
        }


        /// <summary>
        /// Reads all five inputs as trees, then takes one of two routes depending on whether any
        /// Values item exists.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {

            // Input structures (tree support)
            if (!DA.GetDataTree(0, out GH_Structure<GH_String> treeVars)) return;
            // The return value is not checked because Values may be absent. Only the total item
            // count of this tree decides the route below.
            DA.GetDataTree(1, out GH_Structure<GH_String> treeVals); // optional
            if (!DA.GetDataTree(2, out GH_Structure<GH_String> treeExpr)) return;
            DA.GetDataTree(3, out GH_Structure<GH_String> treeParents); // optional
            DA.GetDataTree(4, out GH_Structure<GH_Boolean> treeReqVar); // optional

            // Flatten + "any data at all" logic for Values (paths don't matter)
            var valuesAny = treeVals.AllData(false)
                .Cast<GH_String>()
                .Select(x => x?.Value)
                .ToList();

            // AllData(false) keeps null items, so even a Values list of nulls counts as provided,
            // and valuesAny positions match the flattened Variables positions used in the Values
            // route.
            bool valuesProvided = valuesAny.Count > 0;



            // --------------------------
            // SHORTCUT PATH: values not provided
            // --------------------------
            if (!valuesProvided)
            {
                // Keep exactly same branches/path sizes as expressions
                var outTree = new DataTree<object>();

                // Output branches come from the Expressions tree, so a path present only in
                // Variables or Parents produces no output.
                foreach (var path in treeExpr.Paths)
                {
                    // Creates the output branch before any item is added, so an empty expression
                    // branch still shows up as an empty branch.
                    outTree.EnsurePath(path);

                    // The path always exists here since it comes from treeExpr.Paths. The
                    // empty-list branch is never taken.
                    var exprItems = treeExpr.PathExists(path)
                        ? treeExpr.get_Branch(path).Cast<GH_String>().Select(x => x?.Value).ToList()
                        : new List<string>();

                    // Uses GetBranchStrings' fallback, so a Variables tree with a single branch
                    // serves every expression branch.
                    var varItems = GetBranchStrings(treeVars, path);
                    var parItems = new List<string>();
                    var reqItems = new List<bool>();

                    // Reads one parent and one flag per expression, reusing the last item when the
                    // input list is shorter. For example, Parents {"A"} with three expressions
                    // gives "A", "A", "A".
                    for (int k = 0; k < exprItems.Count; k++)
                    {
                        parItems.Add(GetString(treeParents, path, k));
                        reqItems.Add(GetBool(treeReqVar, path, k));
                    }

                    // var validation (branch-wise)
                    var nonNullVars = varItems.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => DataHelpers.CleanString(x)).ToList();
                    // CleanString runs before grouping, so names that differ only by '$' versus
                    // '_' or by quote style count as duplicates. Case is ignored, as in the lookup
                    // dictionary.
                    var dupNames = nonNullVars.Where(x => x != null).GroupBy(x => x!, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList();

                    // Any error below makes the whole branch return its raw expressions, not just
                    // the offending items.
                    bool branchError = false;
                    if (dupNames.Count != 0)
                    {
                        // Warns but keeps going, so every failing branch adds its own message.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Variable names must be unique in branch {path}: case-insensitive, $->_, '->\"{path}\"");
                        branchError = true;
                    }
                    // SolveBranch looks up a variable's value as the result at that variable's own
                    // index, so the name at position i must belong to expression i, and the counts
                    // must match.
                    if (varItems.Count != exprItems.Count)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Variables and Expressions must have the same number of items in branch {path} (when no explicit values provided).");
                        branchError = true;
                    }

                    // Gives back the expression texts unchanged, in order, so the branch keeps its
                    // size.
                    if (branchError)
                    {
                        foreach (var e in exprItems) outTree.Add(e, path);
                        continue;
                    }

                    // SolveBranch returns exactly one item per expression, in input order.
                    foreach (var r in SolveBranch(varItems, exprItems, parItems, reqItems))
                        outTree.Add(r, path);
                }

                // Returns here so the Values route below never runs when Values is empty.
                DA.SetDataTree(0, outTree);
                return;
            }

            // --------------------------
            // BIG PATH: values provided
            // --------------------------

            // Flatten inputs
            var treeVars_flat = treeVars.AllData(false).Cast<GH_String>().Select(x => x?.Value).ToList();

            // These three lists stay parallel. Position k holds the expression, parent and flag of
            // unique entry k.
            var uniqueExpressions = new List<string>();
            var uniqueParents = new List<string>();
            var uniqueRequireVar = new List<bool>();

            // For each output item (path,index): map to unique index
            var mapping = new List<(GH_Path Path, int UniqueIdx)>();

            // Dictionary key for uniqueness: (expr, parent, req)
            var keyToUnique = new Dictionary<(string expr, string parent, bool req), int>();

            // Collects the distinct (expression, parent, flag) triples across every path, so
            // repeated items are parsed and evaluated once.
            foreach (var path in treeExpr.Paths)
            {
                // Keeps the GH_String goo, with possible nulls, so each item's index matches its
                // index in Parents and the flag input.
                var exprItems = treeExpr.get_Branch(path).Cast<GH_String>().ToList();

                for (int idx = 0; idx < exprItems.Count; idx++)
                {
                    string? expr = exprItems[idx]?.Value;

                    // Parent and flag use the same path fallback and last-item reuse as the
                    // branch-wise route.
                    string? parent = GetString(treeParents, path, idx);
                    bool req = GetBool(treeReqVar, path, idx);

                    // A null expression and an empty one share the key ("", parent, req), so
                    // whichever appears first is the one stored for that unique entry.
                    var key = (expr ?? "", parent ?? "", req);
                    if (!keyToUnique.TryGetValue(key, out int uniqueIdx))
                    {
                        // The new index equals the current count, which keeps the three unique
                        // lists aligned. For example, "2*x" with parent "A" and flag true seen at
                        // {0} and again at {3} maps both to the same index.
                        uniqueIdx = uniqueExpressions.Count;
                        keyToUnique[key] = uniqueIdx;

                        uniqueExpressions.Add(expr);
                        uniqueParents.Add(parent);
                        uniqueRequireVar.Add(req);
                    }

                    // Entries are added in path order, then item order, which is the order the
                    // final tree is rebuilt in.
                    mapping.Add((path, uniqueIdx));
                }
            }

            // Validate variable names
            var varErrors = new List<string>();
            // Blank names stay as null placeholders instead of being removed, so index i here
            // still lines up with valuesAny[i].
            var nonNullVarsBig = treeVars_flat.Select(x => string.IsNullOrWhiteSpace(x) ? null : DataHelpers.CleanString(x)).ToList();
            // Uses the same cleaned, case-insensitive grouping as the branch route. It also
            // guarantees the ToDictionary below never meets a repeated key.
            var dupNamesBig = nonNullVarsBig.Where(x => x != null).GroupBy(x => x!, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList();
            if (dupNamesBig.Count != 0)
                varErrors.Add("Variable names must be unique: case-insensitive, $->_, '->\"");

            // Variable i takes Values item i, so both flattened lists must be the same length
            // regardless of how their branches are laid out.
            if (treeVars_flat.Count != valuesAny.Count)
                varErrors.Add("When provided, Values must have the same number of items as Variables.");

            // On any naming or count error, every expression is returned as its raw text at its
            // original path and index.
            if (varErrors.Count != 0)
            {
                // return raw expressions per original path/index
                foreach (var e in varErrors) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, e);

                var outTree = new DataTree<object>();
                foreach (var path in treeExpr.Paths)
                {
                    outTree.EnsurePath(path);
                    foreach (var e in treeExpr.get_Branch(path).Cast<GH_String>().ToList())
                        outTree.Add(e?.Value, path);
                }
                DA.SetDataTree(0, outTree);
                return;
            }

            // Global name->(branch,index)
            var indexByVariable = nonNullVarsBig
                .Select((name, idx) => new { name, idx })
                .Where(x => x.name != null)
                .ToDictionary(x => x.name!, x => x.idx, StringComparer.OrdinalIgnoreCase);

            // All arrays below are indexed by unique entry, not by output item.
            int uCount = uniqueExpressions.Count;

            // Solve unique expressions
            var solvedUnique = new GH_Variant[uCount];
            // A parser is stored only for entries that parse and still need variable values. The
            // second loop uses that to pick what to finish.
            var unique_parsers = new GH_ExpressionParser[uCount];
            var unique_symbols = new GH_ParserSymbol[uCount][];
            var processed_expressions = new string[uCount];

            // Records entries whose expression was null, so their output becomes null and not the
            // "" variant given them here.
            var nullExpressionIndices = new HashSet<int>();

            // Cleaned names, used only for the quick substring test when Require Variables is on.
            var varNames = indexByVariable.Keys.ToList();

            // First pass. It settles empty, literal, unparsable and variable-free expressions. A
            // null entry here means "needs values" or "array literal".
            for (int i = 0; i < uCount; i++)
            {
                // Null and empty both get an empty variant, and only null is recorded for the null
                // output later.
                if (uniqueExpressions[i] == null || uniqueExpressions[i]!.Length == 0)
                {
                    if (uniqueExpressions[i] == null) nullExpressionIndices.Add(i);
                    solvedUnique[i] = new GH_Variant("");
                    continue;
                }

                // Array literals keep a null result as a marker and are handled item by item when
                // outputs are built.
                if (DataHelpers.IsArrayLiteral(uniqueExpressions[i]!))
                {
                    solvedUnique[i] = null!;
                    continue;
                }

                // Evaluation uses the cleaned text, but every fallback returns the original
                // uncleaned text.
                processed_expressions[i] = DataHelpers.CleanString(uniqueExpressions[i]!);

                bool req = uniqueRequireVar[i];
                // A quick substring test on the text. It can pass on partial matches, for example
                // variable "a" inside "max(1,2)", and the token check after parsing then decides.
                if (req)
                {
                    bool any = false;
                    foreach (var vn in varNames)
                        if (processed_expressions[i].IndexOf(vn, StringComparison.OrdinalIgnoreCase) >= 0) { any = true; break; }

                    if (!any)
                    {
                        solvedUnique[i] = new GH_Variant(uniqueExpressions[i]!);
                        continue;
                    }
                }

                string? parent = uniqueParents[i];
                // An empty parent is treated as no parent, which turns off suffix matching.
                if (string.IsNullOrEmpty(parent)) parent = null;

                var parser = new GH_ExpressionParser();
                var rewrittenExpr = GH_ExpressionSyntaxWriter.RewriteAll(processed_expressions[i]!);

                bool ok = false;
                // Exceptions thrown while parsing count the same as a false return.
                try { ok = parser.CacheSymbols(rewrittenExpr); } catch { }

                // Unparsable text is returned exactly as the user typed it.
                if (!ok)
                {
                    solvedUnique[i] = new GH_Variant(uniqueExpressions[i]!);
                    continue;
                }

                unique_parsers[i] = parser;

                // Renames a token to its scoped form when that variable exists. With parent
                // "Wall", token "width" becomes "width_Wall" if "width_Wall" is a known name.
                // Otherwise the plain name stays.
                foreach (var sym in parser.CachedSymbols())
                {
                    if (parent != null && indexByVariable.TryGetValue(sym.m_token + "_" + parent, out int _))
                        sym.m_token = sym.m_token + "_" + parent;
                }

                // The snapshot is taken after renaming, so later lookups use the scoped names.
                unique_symbols[i] = parser.CachedSymbols().ToArray();

                // Only Var tokens that are known variable names count. true and false are skipped
                // because they also show up as Var tokens.
                bool hasVarRef = unique_symbols[i].Any(s =>
                    s.m_class == GH_ParserTokenClass.Var &&
                    !string.Equals(s.m_token, "false", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(s.m_token, "true", StringComparison.OrdinalIgnoreCase) &&
                    indexByVariable.ContainsKey(s.m_token));

                if (req && !hasVarRef)
                {
                    solvedUnique[i] = new GH_Variant(uniqueExpressions[i]!);
                    continue;
                }

                // More than one Var, Enum or Unit token, for example "a*b", makes the expression
                // return as text unless the tokens include an LBrace.
                bool isMultiTokenExpr = unique_symbols[i].Count(s =>
                        s.m_class == GH_ParserTokenClass.Var ||
                        s.m_class == GH_ParserTokenClass.Enum ||
                        s.m_class == GH_ParserTokenClass.Unit) > 1;

                if (isMultiTokenExpr)
                {
                    bool isArray = unique_symbols[i].Any(s => s.m_class == GH_ParserTokenClass.LBrace);
                    if (!isArray)
                    {
                        solvedUnique[i] = new GH_Variant(uniqueExpressions[i]!);
                        continue;
                    }
                }

                // If no Var token other than true or false remains, the expression needs no values
                // and is evaluated now. Evaluation errors return the original text.
                bool mentionsVariable = unique_symbols[i].Any(s =>
                    s.m_class == GH_ParserTokenClass.Var &&
                    !string.Equals(s.m_token, "false", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(s.m_token, "true", StringComparison.OrdinalIgnoreCase));
                if (!mentionsVariable)
                {
                    try { solvedUnique[i] = unique_parsers[i].Evaluate(); }
                    catch { solvedUnique[i] = new GH_Variant(uniqueExpressions[i]!); }
                }
            }

            // Resolve remaining unique expressions against the provided values
            for (int i = 0; i < uCount; i++)
            {
                // Second loop. It covers only entries that have a parser and are still unsolved.
                // Array-literal markers have no parser and are skipped.
                if (solvedUnique[i] == null && unique_parsers[i] != null && unique_symbols[i] != null)
                {
                    bool dependsOnUndefined = false;

                    foreach (var sym in unique_symbols[i])
                    {
                        string tok = sym.m_token;
                        if (sym.m_class == GH_ParserTokenClass.Var &&
                            !string.Equals(tok, "false", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(tok, "true", StringComparison.OrdinalIgnoreCase))
                        {
                            // A name with no variable entry makes the whole expression return its
                            // original text.
                            if (!indexByVariable.TryGetValue(tok, out int valueIdx))
                            {
                                dependsOnUndefined = true;
                                break;
                            }

                            // The value comes from valuesAny at the variable's flattened index. A
                            // null value is passed as NOT_SOLVED text.
                            var depVar = new GH_Variant(valuesAny[valueIdx] == null ? NOT_SOLVED : valuesAny[valueIdx]!);
                            // The variant is bound even if its own evaluation throws.
                            try { depVar.Evaluate(); } catch { }
                            // Binds under the token's possibly parent-scoped name so it matches
                            // the renamed symbol.
                            unique_parsers[i].AddVariableEx(tok, depVar);
                        }
                    }

                    if (dependsOnUndefined)
                    {
                        solvedUnique[i] = new GH_Variant(uniqueExpressions[i]!);
                        continue;
                    }

                    // The result comes only from given Values. In this route expressions do not
                    // feed each other.
                    try { solvedUnique[i] = unique_parsers[i].Evaluate(); }
                    catch { solvedUnique[i] = new GH_Variant(uniqueExpressions[i]!); }
                }
            }

            // Build env from all provided name/value pairs
            var env = new Dictionary<string, GH_Variant>(StringComparer.OrdinalIgnoreCase);
            // This map serves only array-literal items. It is keyed by the raw variable text, not
            // the cleaned name, and ignores case.
            for (int i = 0; i < treeVars_flat.Count; i++)
            {
                // Blank names are skipped, but i still advances, so later names keep their
                // matching Values positions.
                if (string.IsNullOrWhiteSpace(treeVars_flat[i])) continue;
                // A null value becomes an empty string here, unlike the NOT_SOLVED text used in
                // the loop above.
                var v = new GH_Variant((valuesAny[i] ?? ""));
                try { v.Evaluate(); } catch { }
                env[treeVars_flat[i]!] = v;
            }

            // Build native output values for each unique expression
            var uniqueNative = new List<object?>();
            // Turns each unique result into the object put in the output tree.
            for (int i = 0; i < uCount; i++)
            {
                string? expr = uniqueExpressions[i];

                // A null expression gives a null output item, not an empty string.
                if (nullExpressionIndices.Contains(i))
                {
                    uniqueNative.Add(null);
                    continue;
                }

                // Array literals are evaluated item by item against env and returned as one JSON
                // string. For example, "[a, 2]" with a = 5 gives "[5,2]".
                if (!string.IsNullOrWhiteSpace(expr) && DataHelpers.IsArrayLiteral(expr))
                {
                    var chunks = SplitTopLevelArrayItems(expr);
                    var arr = new List<object?>();

                    bool requireVars = uniqueRequireVar[i];

                    foreach (var chunk in chunks)
                    {
                        // The return value is ignored. The helper always sets v, falling back to
                        // the item text.
                        TryEvalWithEnv(chunk, env, requireVars, out var v);
                        arr.Add(GrasshopperHelpers.VariantToNative(v));
                    }

                    uniqueNative.Add(JsonConvert.SerializeObject(arr));
                    continue;
                }

                // Any entry that still has no result falls back to its original expression text.
                if (solvedUnique[i] == null)
                {
                    uniqueNative.Add(expr);
                    continue;
                }

                uniqueNative.Add(GrasshopperHelpers.VariantToNative(solvedUnique[i]));
            }

            // Expand unique results back to original output paths/indices
            var finalTree = new DataTree<object>();

            // ensure output tree preserves same paths/sizes
            foreach (var path in treeExpr.Paths) finalTree.EnsurePath(path);

            // Replays mapping in collection order, so each branch gets its items back at their
            // original indices.
            foreach (var mapping_pair in mapping)
                finalTree.Add(uniqueNative[mapping_pair.UniqueIdx], mapping_pair.Path);

            // The output uses the Expressions tree's paths and sizes.
            DA.SetDataTree(0, finalTree);
        }


        /// <summary>
        /// Solves one branch where expression i gives the value of variable i, so expressions can
        /// use each other by name. A literal and constant pass is followed by one ordered
        /// dependency pass and then a loop that repeats until a pass makes no progress. It returns
        /// one item per expression, in order.
        /// </summary>
        private List<object> SolveBranch(
                List<string?> variables,
                List<string?> expressions,
                List<string?> parents,
                List<bool> requireVariablesList)
        {
            // Normalize names
            var cleanedVars = variables
                .Select(x => string.IsNullOrWhiteSpace(x) ? null : DataHelpers.CleanString(x!))
                .ToList();

            // Blank names stay as placeholders in cleanedVars, so each dictionary value is also
            // the index of the expression that defines that name. The caller has already rejected
            // duplicates.
            var indexByVariable = cleanedVars
                .Select((name, idx) => new { name, idx })
                .Where(x => x.name != null)
                .ToDictionary(x => x.name!, x => x.idx, StringComparer.OrdinalIgnoreCase);

            int count = expressions.Count;

            // solved is filled as pass results come in. A null entry means not yet solved, or an
            // array literal.
            var solved = new GH_Variant[count];
            var parsers = new GH_ExpressionParser[count];
            var symbolsList = new GH_ParserSymbol[count][];
            var procExpr = new string[count];

            // Cleaned names, used only for the quick Require Variables substring test.
            var varNames = indexByVariable.Keys.ToList();

            // Track indices where the expression itself was null
            var nullExpressionIndices = new HashSet<int>();

            // ---- Pass 1: direct evaluation for literals + constant expressions ----
            for (int i = 0; i < count; i++)
            {
                string? expr = expressions[i];

                // null expression item => output stays null
                if (expr == null)
                {
                    nullExpressionIndices.Add(i);
                    // The null expression still gets an empty variant, so other expressions that
                    // depend on this name resolve to "" instead of waiting forever. Its own output
                    // is forced to null later through nullExpressionIndices.
                    solved[i] = new GH_Variant(""); // present in arrays but ignored
                    // Marking it solved also keeps it out of the later passes, which only look at
                    // null entries.
                    continue;
                }

                // empty expression => return ""
                if (expr.Length == 0)
                {
                    solved[i] = new GH_Variant("");
                    continue;
                }

                // Literal JSON/traditional grasshopper array => keep box for native conversion later
                if (DataHelpers.IsArrayLiteral(expr))
                {
                    // The null marker stays, and no parser is stored, so the later passes skip
                    // this index.
                    solved[i] = null!; // special marker
                    continue;
                }

                // Evaluation uses the cleaned text, while every fallback returns expressions[i] as
                // written.
                procExpr[i] = DataHelpers.CleanString(expr);

                bool req = requireVariablesList[i];
                if (req)
                {
                    bool hasVariableName = false;
                    foreach (var vn in varNames)
                    {
                        // Substring match ignoring case, so this only filters out texts that
                        // contain no variable name at all.
                        if (procExpr[i].IndexOf(vn, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            hasVariableName = true;
                            break;
                        }
                    }

                    if (!hasVariableName)
                    {
                        // return original expression as-is
                        solved[i] = new GH_Variant(expressions[i]!);
                        continue;
                    }
                }

                string? parent = parents[i];
                if (string.IsNullOrEmpty(parent)) parent = null;


                var parser = new GH_ExpressionParser();
                var rewrittenExpr = GH_ExpressionSyntaxWriter.RewriteAll(procExpr[i]!);

                bool ok = false;
                try { ok = parser.CacheSymbols(rewrittenExpr); } catch { }

                if (!ok)
                {
                    // Parse failure => return the full seed text
                    solved[i] = new GH_Variant(expressions[i]!);
                    continue;
                }

                parsers[i] = parser;

                // Suffix resolution
                foreach (var sym in parser.CachedSymbols())
                {
                    // Suffix renaming happens before the symbol snapshot, so the passes below look
                    // up "name_Parent" when it exists.
                    if (parent != null && indexByVariable.TryGetValue(sym.m_token + "_" + parent, out int _))
                        sym.m_token = sym.m_token + "_" + parent;
                }

                symbolsList[i] = parser.CachedSymbols().ToArray();

                // If Require Variables is on, and this expression references NO variables => return raw text
                // ("1978-2011" => returns as text)
                bool hasVarRef = symbolsList[i].Any(s =>
                    s.m_class == GH_ParserTokenClass.Var &&
                    !string.Equals(s.m_token, "false", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(s.m_token, "true", StringComparison.OrdinalIgnoreCase) &&
                    indexByVariable.ContainsKey(s.m_token));

                if (req && !hasVarRef)
                {
                    solved[i] = new GH_Variant(expressions[i]!);
                    continue;
                }


                // If there is more than one such token and no array => return original expression as-is
                bool isMultiTokenExpr =
                    symbolsList[i]
                        .Count(s =>
                            s.m_class == GH_ParserTokenClass.Var ||
                            s.m_class == GH_ParserTokenClass.Enum ||
                            s.m_class == GH_ParserTokenClass.Unit) > 1;

                if (isMultiTokenExpr)
                {
                    // Only defer for LBrace (array literal); keep old behavior for vars/units/etc.
                    bool isArray = symbolsList[i].Any(s => s.m_class == GH_ParserTokenClass.LBrace);
                    if (!isArray)
                    {
                        solved[i] = new GH_Variant(expressions[i]!);
                        continue;
                    }
                }


                // No real variable reference => evaluate now
                bool mentionsVariable = symbolsList[i].Any(s =>
                    s.m_class == GH_ParserTokenClass.Var &&
                    !string.Equals(s.m_token, "false", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(s.m_token, "true", StringComparison.OrdinalIgnoreCase));

                // Has Var tokens, so it stays null for the dependency passes.
                if (!mentionsVariable)
                {
                    try { solved[i] = parsers[i].Evaluate(); }
                    catch { solved[i] = new GH_Variant(expressions[i]!); }
                }
            }

            // ---- Pass 2: resolve remaining expressions (dependency between expressions) ----
            {
                // pass 2 (dependency-aware)
                for (int i = 0; i < count; i++)
                {
                    // Runs in index order, so a dependency solved earlier in this same loop is
                    // already usable. One that appears later is left for the loop below.
                    if (solved[i] == null && parsers[i] != null && symbolsList[i] != null)
                    {
                        bool dependsOnUnsolved = false;
                        bool dependsOnUndefined = false;

                        foreach (var sym in symbolsList[i])
                        {
                            string token = sym.m_token;

                            if (sym.m_class == GH_ParserTokenClass.Var &&
                                !string.Equals(token, "false", StringComparison.OrdinalIgnoreCase) &&
                                !string.Equals(token, "true", StringComparison.OrdinalIgnoreCase))
                            {
                                // A name that is not a variable in this branch ends the attempt,
                                // and the original text is returned.
                                if (!indexByVariable.TryGetValue(token, out int srcIdx))
                                {
                                    dependsOnUndefined = true;
                                    break;
                                }

                                // Stops at the first unsolved dependency and leaves this entry
                                // null for the repeat loop.
                                if (solved[srcIdx] == null)
                                {
                                    dependsOnUnsolved = true;
                                    break;
                                }

                                // The dependency's result is passed as text and evaluated again,
                                // not shared as the same variant object.
                                var tempDepVar = new GH_Variant(solved[srcIdx]!.ToString()!);
                                try { tempDepVar.Evaluate(); } catch { }
                                parsers[i].AddVariableEx(token, tempDepVar);
                            }
                        }

                        if (dependsOnUndefined)
                        {
                            solved[i] = new GH_Variant(expressions[i]!);
                            continue;
                        }

                        // Deferred entries keep the bindings added so far. The repeat loop clears
                        // them before binding again.
                        if (!dependsOnUnsolved)
                        {
                            try { solved[i] = parsers[i].Evaluate(); }
                            catch { solved[i] = new GH_Variant(expressions[i]!); }
                        }
                    }
                }
            }




            // Anything still null after our loop
            int remaining = 0;
            // Counts entries still waiting on other expressions, which is how many the repeat loop
            // can still settle.
            for (int i = 0; i < count; i++)
            {
                if (solved[i] == null && parsers[i] != null)
                    remaining++;
            }


            // Fixed-point loop: if a pass makes no progress, break and fill rest with seed string fallbacks
            while (remaining > 0)
            {
                // For example, a = "b+1", b = "c*2", c = "5": the first pass solves c, the ordered
                // pass solves b = 10, and this loop then solves a = 11.
                bool progressed = false;

                for (int i = 0; i < count; i++)
                {
                    if (solved[i] != null) continue;
                    if (parsers[i] == null) continue;

                    // Drops any bindings left from earlier attempts before binding the current
                    // dependency values.
                    parsers[i].ClearVariables();

                    bool unsolvedDep = false;

                    foreach (var sym in symbolsList[i])
                    {
                        // Unlike the ordered pass, names with no variable entry are skipped, not
                        // turned into text. Evaluation then runs, and the catch below gives the
                        // text if it throws.
                        if (sym.m_class != GH_ParserTokenClass.Var) continue;
                        if (!indexByVariable.TryGetValue(sym.m_token, out int srcIdx))
                            continue;

                        // One unsolved dependency delays this entry to the next round.
                        if (solved[srcIdx] == null) { unsolvedDep = true; break; }

                        var depVar = new GH_Variant(solved[srcIdx]!.ToString()!);
                        try { depVar.Evaluate(); } catch { }
                        parsers[i].AddVariableEx(sym.m_token, depVar);
                    }

                    // Deferred entries are retried on the next round, and rounds continue only
                    // while something changed.
                    if (unsolvedDep)
                        continue; // try later

                    try
                    {
                        solved[i] = parsers[i].Evaluate();
                        progressed = true;
                        remaining--;
                    }
                    catch
                    {
                        // matches old FAIL behavior
                        solved[i] = new GH_Variant(expressions[i]!);
                        progressed = true;
                        remaining--;
                    }
                }

                // No change in a full round means a cycle. For example, a = "b+1" with b = "a+1"
                // leaves both null, and both later return their expression text.
                if (!progressed)
                    break;
            }

            // ---- env built from ALL provided name/value pairs ----
            var env = new Dictionary<string, GH_Variant>(StringComparer.OrdinalIgnoreCase);
            // This map serves only array-literal items. Each name maps to its expression's result,
            // or to its own expression text evaluated once when no result exists, as with array
            // literals and cycles.
            for (int i = 0; i < variables.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(variables[i]))
                    continue;

                // The bounds check covers a variables list longer than the expressions list.
                if (i < solved.Length && solved[i] != null)
                {
                    // Keyed by the raw name, ignoring case. Cleaning is not applied here, unlike
                    // indexByVariable.
                    env[variables[i]!] = solved[i];
                }
                else
                {
                    // fallback: treat expressions[i] as a raw expression/text
                    string raw = (i < expressions.Count) ? expressions[i] : "";
                    // Null expression text becomes an empty string before it is wrapped.
                    raw ??= "";
                    var v = new GH_Variant(raw);
                    // The variant is stored even if its evaluation throws.
                    try { v.Evaluate(); } catch { }
                    env[variables[i]!] = v;
                }
            }

            // ---- final outputs per original expression item ----
            var results = new List<object?>();

            // Builds the output list in expression order.
            for (int i = 0; i < count; i++)
            {
                string? expr = expressions[i];

                // A null expression always gives null, even though solved holds an empty variant
                // for it.
                if (nullExpressionIndices.Contains(i))
                {
                    results.Add(null); // intentionally unresolved -> Grasshopper will deliver null
                    continue;
                }

                // Array literal: evaluate per top-level item, return JSON
                if (!string.IsNullOrWhiteSpace(expr) && DataHelpers.IsArrayLiteral(expr))
                {
                    // Each top-level item is evaluated separately. For example, "[x, 'a', x*2]"
                    // with x = 3 gives "[3,\"a\",6]", and the JSON string is the output.
                    var chunks = SplitTopLevelArrayItems(expr);
                    var arr = new List<object?>(chunks.Count);

                    // The item-level flag comes from this expression's Require Variables entry.
                    bool requireVars = requireVariablesList[i];

                    foreach (var chunk in chunks)
                    {
                        TryEvalWithEnv(chunk, env, requireVars, out var v);
                        arr.Add(GrasshopperHelpers.VariantToNative(v));
                    }

                    results.Add(JsonConvert.SerializeObject(arr));
                    continue;
                }

                // Otherwise:
                // - if we couldn't solve (or it was never solved), return raw expression
                // - else native conversion
                if (solved[i] == null)
                {
                    // Unresolved entries, such as those left by a cycle, return their original
                    // text.
                    results.Add(expr);
                    continue;
                }

                // Solved variants are converted to native .NET values for output.
                results.Add(GrasshopperHelpers.VariantToNative(solved[i]));
            }


            return results;
        }

        // ---------------------------
        // Tree helpers
        // ---------------------------
        private static List<string?> GetBranchStrings(GH_Structure<GH_String> tree, GH_Path path)
        {
            // No tree or no data gives an empty list, which causes a count mismatch for any
            // non-empty expression branch.
            if (tree == null || tree.IsEmpty) return new List<string?>();

            System.Collections.IList? branch = null;

            // Takes the matching path first, then the only branch, then the last branch. For
            // example, Variables paths {0},{1} with expression path {2} uses {1}.
            if (tree.PathExists(path))
                branch = tree.get_Branch(path);
            else if (tree.Branches.Count == 1)
                branch = tree.get_Branch(0);
            else if (tree.Branches.Count > 0)
                branch = tree.Branches[tree.Branches.Count - 1];

            if (branch == null) return new List<string?>();

            // Non-string items turn into null entries, and the list length is kept.
            return branch.Cast<GH_String>().Select(x => x?.Value).ToList();
        }

        /// <summary>
        /// Returns the string at a path and index, using the same branch fallback as
        /// GetBranchStrings.
        /// </summary>
        private static string? GetString(GH_Structure<GH_String> tree, GH_Path path, int index)
        {
            // Null stands for no parent, which the callers treat the same as empty.
            if (tree == null || tree.IsEmpty) return null;

            System.Collections.IList? branch = null;

            if (tree.PathExists(path))
                branch = tree.get_Branch(path);
            else if (tree.Branches.Count == 1)
                branch = tree.get_Branch(0);
            else if (tree.Branches.Count > 0)
                branch = tree.Branches[tree.Branches.Count - 1];

            // An empty branch gives null, not an exception.
            if (branch == null || branch.Count == 0) return null;

            // For example, Parents {"A","B"} with index 4 gives "B".
            int itemIndex = (index < branch.Count) ? index : branch.Count - 1; // emulate GetDataList behavior (use last if out of range)
            // Items that are not GH_String give null.
            var g = branch[itemIndex] as GH_String;
            return g?.Value;
        }

        /// <summary>
        /// Same lookup as GetString, for the Require Variables flags. Missing data means false.
        /// </summary>
        private static bool GetBool(GH_Structure<GH_Boolean> tree, GH_Path path, int index)
        {
            if (tree == null || tree.IsEmpty) return false;

            System.Collections.IList? branch = null;

            if (tree.PathExists(path))
                branch = tree.get_Branch(path);
            else if (tree.Branches.Count == 1)
                branch = tree.get_Branch(0);
            else if (tree.Branches.Count > 0)
                branch = tree.Branches[tree.Branches.Count - 1];

            if (branch == null || branch.Count == 0) return false;

            // Indices past the end reuse the last flag, so a single true applies to the whole
            // branch.
            int itemIndex = (index < branch.Count) ? index : branch.Count - 1;
            var g = branch[itemIndex] as GH_Boolean;
            return g?.Value ?? false;
        }
        /// <summary>
        /// Splits the text of an array literal at commas that sit outside parentheses, brackets,
        /// braces and quoted strings. For example, "[a, f(1,2), \"x,y\"]" gives a, f(1,2) and
        /// "x,y".
        /// </summary>
        private static List<string> SplitTopLevelArrayItems(string arrayLiteral)
        {
            var items = new List<string>();
            if (string.IsNullOrWhiteSpace(arrayLiteral)) return items;

            // Slice off outer brackets if present
            int start = 0;
            int end = arrayLiteral.Length;
            // Strips the brackets only when they are the first and last characters. With
            // surrounding spaces they stay, and the bracket counter then keeps the whole text as
            // one item.
            if (arrayLiteral[0] == '[' && arrayLiteral[end - 1] == ']')
            {
                start = 1;
                end -= 1;
            }

            var sb = new System.Text.StringBuilder();

            // Counters never go below zero, so a stray closing mark cannot hide later commas.
            int paren = 0, bracket = 0, brace = 0;
            bool inString = false;
            char strChar = '\0';

            for (int i = start; i < end; i++)
            {
                char c = arrayLiteral[i];

                // Inside a string every character is copied as is, including commas.
                if (inString)
                {
                    sb.Append(c);
                    // end string on matching quote (ignore escaped quotes)
                    if (c == strChar)
                    {
                        // A backslash just before the quote keeps the string open.
                        bool escaped = (i > start) && (arrayLiteral[i - 1] == '\\');
                        if (!escaped) inString = false;
                    }
                    continue;
                }

                // Either quote type opens a string, and only the same type closes it.
                if (c == '"' || c == '\'')
                {
                    inString = true;
                    strChar = c;
                    sb.Append(c);
                    continue;
                }

                // track nesting
                if (c == '(') paren++;
                else if (c == ')') paren = Math.Max(0, paren - 1);
                else if (c == '[') bracket++;
                else if (c == ']') bracket = Math.Max(0, bracket - 1);
                else if (c == '{') brace++;
                else if (c == '}') brace = Math.Max(0, brace - 1);

                // split at top-level commas only
                if (c == ',' && paren == 0 && bracket == 0 && brace == 0)
                {
                    // Items are trimmed, so spacing around commas is dropped.
                    items.Add(sb.ToString().Trim());
                    sb.Clear();
                    continue;
                }

                sb.Append(c);
            }

            // Adds the last item, which has no trailing comma.
            if (sb.Length > 0)
                items.Add(sb.ToString().Trim());

            // Empty items are dropped. "[a,,b]" gives a and b, and "[]" gives an empty list.
            return items.Where(s => s.Length > 0).ToList();
        }

        /// <summary>
        /// Evaluates one array item against env. The result starts as the item text and is replaced
        /// only when evaluation works. It always returns true, so callers rely on result alone.
        /// </summary>
        private static bool TryEvalWithEnv(
    string expr,
    Dictionary<string, GH_Variant> env,
    bool requireVariables,
    out GH_Variant result)
        {
            result = new GH_Variant(expr);
            // Blank items come back as their own text.
            if (string.IsNullOrWhiteSpace(expr)) return true;

            var parser = new GH_ExpressionParser();
            // Single quotes become double quotes before the syntax rewrite, so 'x' and "x" parse
            // the same.
            var cleaned = GH_ExpressionSyntaxWriter.RewriteAll(expr.Replace("'", "\""));

            // Items that fail to parse, or throw while parsing, stay as literal text.
            try { if (!parser.CacheSymbols(cleaned)) return true; } // leave result as literal text
            catch { return true; }

            // With the flag on, an item must contain at least one Var token, other than true or
            // false, that is a key in env. Otherwise it stays as text.
            if (requireVariables)
            {
                bool any = false;
                foreach (var s in parser.CachedSymbols())
                {
                    if (s.m_class == GH_ParserTokenClass.Var &&
                        !string.Equals(s.m_token, "false", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(s.m_token, "true", StringComparison.OrdinalIgnoreCase) &&
                        env.ContainsKey(s.m_token.Trim()))
                    {
                        any = true;
                        break;
                    }
                }
                if (!any) return true; // no vars referenced => literal
            }

            // Binds every env entry, not only the names the item uses. Each variant is rebuilt
            // from its text, and binding errors are ignored.
            foreach (var kvp in env)
            {
                try
                {
                    // env stores already-evaluated GH_Variant objects.
                    // Re-parse from string (safer across Variant/Parser resets).
                    var venv = new GH_Variant(kvp.Value.ToString()!);
                    try { venv.Evaluate(); } catch { }
                    parser.AddVariableEx(kvp.Key, venv);
                }
                catch { }
            }

            // Symbols are read after binding, and this read is the only one used for the bare-name
            // check.
            var syms = parser.CachedSymbols().ToArray();

            // If expr is exactly a bare name ("id") and it exists in env, return it directly
            if (syms.Length == 1 &&
                syms[0].m_class == GH_ParserTokenClass.Var &&
                env.TryGetValue(syms[0].m_token.Trim(), out var direct))
            {
                // A bare name returns the env variant itself. A text value stays as that text and
                // is not evaluated again.
                result = direct;
                return true;
            }

            try
            {
                // Any evaluation error leaves result as the item text set at the start.
                result = parser.Evaluate();
            }
            catch
            {
                // leave result as original expression text
            }

            return true;
        }
    }
}

/*
 * Evaluates a list of named Grasshopper expressions that may refer to each other, and outputs one
 * result per expression. SolveInstance checks the input lists, then fills parallel arrays of
 * results, parsers and symbols indexed by expression position. Constants are evaluated at once, a
 * second pass binds known dependencies, and a repeated pass resolves dependency chains until a
 * pass makes no progress. Array literals are skipped by those passes and evaluated item by item at
 * the end, using SplitTopLevelArrayItems and TryEvalWithEnv against a name-to-value map. Any entry
 * left unsolved is output as its original expression text.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Expressions;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MireVia.PluginGrasshopper.Components.Data
{
    /// <summary>
    /// Hidden, obsolete component. Its single output list has one entry per expression, in input
    /// order.
    /// </summary>
    [Obsolete("This component is obsolete.")]
    public class OBSOLETE_260424_SolveExpressions : DiversComponent
    {
        /// <summary>
        /// Sentinel result meaning "given up on this expression". Any result whose text equals it
        /// is treated as unsolved, so a real string result with this text is also replaced by the
        /// original expression.
        /// </summary>
        private const string NOT_SOLVED = "NOT_SOLVED";

        /// <summary>
        /// Hidden exposure keeps the component off the toolbar while saved definitions that already
        /// use it still load.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public OBSOLETE_260424_SolveExpressions()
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
        /// Must stay fixed so saved definitions keep finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("edf61d2d-10b3-4d52-90af-46d036940e1a");

        /// <summary>
        /// SolveInstance reads these parameters by index (0 Variables, 1 Values, 2 Expressions, 3
        /// Parents), so their order must not change.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Variables", "Var",
                "List of variable names (one per expression).\n" +
                "• '$' is treated as '_' (when outside of quotes)\n" +
                "• Names must be unique.",
                GH_ParamAccess.list);
            
            pManager.AddTextParameter("Values", "Val",
                "Optional explicit values for Variables.\n" +
                "• Must match the number of Variables.\n" +
                "• If empty, the values are computed from Expressions instead.",
                GH_ParamAccess.list);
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
                "Length must match Expressions if used.",
                GH_ParamAccess.list);
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Evaluated values", "Out",
                "Evaluated results. Arrays are returned as JSON strings; scalars as native .NET types when possible.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Validates inputs, resolves scalar expressions in three passes, then builds array results
        /// and writes the output. On a validation error it outputs the expressions unchanged.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var variables=new List<string>();
            var values=new List<string>();
            var expressions=new List<string>();
            var parents=new List<string>();
            // Without Variables there is nothing to resolve, and the output is left unset.
            if (!DA.GetDataList(0, variables)) {
                return;
            }

            // The return value is ignored because Values is optional; the list simply stays empty.
            DA.GetDataList(1, values);

            if (!DA.GetDataList(2, expressions)) {
                return;
            }

            DA.GetDataList(3, parents);

            var error_messages = new List<string>();
            // The list is always created above, so in practice this is a count test. When true,
            // dependencies are read from Values instead of from computed results.
            var has_external_values = values != null && values.Count > 0;
            // Lazy query, enumerated again for the duplicate check and the index map. Blank names
            // become null and are dropped after indexing, so a name's index is its position in
            // Variables.
            var clean_vars = variables
                       .Select(x => string.IsNullOrWhiteSpace(x) ? null : MireVia.Shared.Src.DataHelpers.CleanString(x));

            // Check for duplicate variable names
            if (clean_vars.Where(x => x != null).GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            {
                error_messages.Add("Variable names must be unique: case-insensitive, $->_, '->\"");
            }
            // With Values given, Expressions is not checked against Variables, because dependency
            // values come from Values by variable index.
            if (has_external_values && variables.Count != values.Count)
            {
                error_messages.Add("When provided, Values must have the same number of items as Variables.");
            }
            if (!has_external_values && variables.Count != expressions.Count)
            {
                error_messages.Add("Variables and Expressions must have the same number of items.");
            }
            // Only a remark, not an error: extra expressions reuse the last parent, for example
            // one parent "A" with three expressions gives "A" to all three.
            if (parents.Count > 0 && parents.Count != expressions.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "If parents don't have the same number of items as Expressions, the last one will be used.");
            }

            

            // Maps a cleaned variable name, case-insensitively, to its position in Variables,
            // which is also the index used into Values and finalValues.
            Dictionary<string, int> mapVarToIndex;

            int numberOfExpressions;
            // Per-expression state. A null result means still pending or an array literal; a
            // NOT_SOLVED result means given up. A null parser means empty, array literal or
            // unparsable.
            GH_Variant[] finalValues;
            GH_ExpressionParser[] parsers;
            GH_ParserSymbol[][] initialSymbols;


            if (error_messages.Count > 0)
            {
                foreach (var msg in error_messages)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, msg);
                }
                // Return original expressions in case of errors
                DA.SetDataList(0, expressions ?? new List<string>());
                return;
            }

            // Duplicates were already rejected above, so ToDictionary cannot meet the same key
            // twice here.
            mapVarToIndex = clean_vars
                .Select((name, idx) => new { name, idx })
                .Where(x => x.name != null)
                .ToDictionary(x => x.name!, x => x.idx, StringComparer.OrdinalIgnoreCase);

            numberOfExpressions = expressions.Count;
            finalValues = new GH_Variant[numberOfExpressions];
            parsers = new GH_ExpressionParser[numberOfExpressions];
            initialSymbols = new GH_ParserSymbol[numberOfExpressions][];

            for (int i = 0; i < numberOfExpressions; i++)
            {
                if (string.IsNullOrEmpty(expressions[i]))
                {
                    finalValues[i] = new GH_Variant(NOT_SOLVED);
                    continue;
                }

                // Array literals get no parser and stay null, so both scalar passes skip them and
                // the final phase evaluates them item by item.
                if (MireVia.Shared.Src.DataHelpers.IsArrayLiteral(expressions[i]))
                {
                    finalValues[i] = null;
                    continue;
                }

                string parentSuffix = null;
                if (parents != null && parents.Count > 0)
                {
                    // Index is clamped to the last parent when Parents is shorter than
                    // Expressions.
                    var p = parents[i < parents.Count ? i : parents.Count - 1];
                    if (!string.IsNullOrEmpty(p))
                    {
                        parentSuffix = p;
                    }
                }

                var parser = new GH_ExpressionParser();
                var exprText = GH_ExpressionSyntaxWriter.RewriteAll(
                    MireVia.Shared.Src.DataHelpers.CleanString(expressions[i]));
                bool cached = false;
                // Parser exceptions are swallowed and handled as a failed parse, which leads to
                // NOT_SOLVED in the else branch below.
                try { cached = parser.CacheSymbols(exprText); } catch { }
                if (cached)
                {
                    parsers[i] = parser;
                    foreach (var s in parser.CachedSymbols())
                    {
                        // Scope suffix: with parent "Door", a token "width" is renamed to
                        // "width_Door", but only if a variable with that suffixed name is
                        // declared; otherwise the token is kept.
                        if (parentSuffix != null && mapVarToIndex.TryGetValue(s.m_token + "_" + parentSuffix, out _))
                        {
                            s.m_token = s.m_token + "_" + parentSuffix;
                        }
                    }
                    // Snapshot of the symbols, which the later passes walk to find dependencies.
                    initialSymbols[i] = parser.CachedSymbols().ToArray();

                    // constant string (no declared variable referenced)
                    if (initialSymbols[i].Count(s => s.m_class == GH_ParserTokenClass.Variable ||
                                                   s.m_class == GH_ParserTokenClass.Function ||
                                                   s.m_class == GH_ParserTokenClass.Number) > 1 &&
                        !initialSymbols[i].Any(s => s.m_class == GH_ParserTokenClass.String ||
                                                    s.m_class == GH_ParserTokenClass.Variable && mapVarToIndex.ContainsKey(s.m_token)))
                    {
                        finalValues[i] = new GH_Variant(expressions[i]);
                        continue;
                    }

                    // test evaluate
                    if (!initialSymbols[i].Any(s => s.m_class == GH_ParserTokenClass.Variable &&
                         !string.Equals(s.m_token, "false", StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(s.m_token, "true", StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            finalValues[i] = parser.Evaluate();
                        }
                        catch
                        {
                            finalValues[i] = new GH_Variant(NOT_SOLVED);
                        }
                    }
                }
                else
                {
                    finalValues[i] = new GH_Variant(NOT_SOLVED);
                }
            }

            // Try to evaluate expressions whose symbols are resolvable but didn't evaluate above
            for (int i = 0; i < numberOfExpressions; i++)
            {
                // Second pass: binds each referenced variable to its value, either the Values text
                // or the result computed so far.
                if (finalValues[i] == null && parsers[i] != null && initialSymbols[i] != null)
                {
                    bool missingDep = false;
                    bool hasNotSolvedDep = false;
                    foreach (var t in initialSymbols[i])
                    {
                        var text = t.m_token;
                        if (t.m_class == GH_ParserTokenClass.Variable &&
                            !string.Equals(text, "false", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!mapVarToIndex.TryGetValue(text, out var depIdx))
                            {
                                missingDep = true;
                                break;
                            }
                            // With external values, dependencies always come from Values, never
                            // from other expressions' computed results. So no entry is left
                            // pending here, and the iterative loop below only runs without Values.
                            var depValue = has_external_values
                                ? new GH_Variant(values[depIdx] ?? NOT_SOLVED)
                                : finalValues[depIdx];
                            // A pending dependency does not stop the loop, but the expression
                            // stays null and goes to the iterative loop.
                            if (!has_external_values && depValue == null)
                            {
                                hasNotSolvedDep = true;
                                continue;
                            }
                            depValue.Evaluate();
                            parsers[i].AddVariableEx(text, depValue);
                        }
                    }
                    if (missingDep)
                    {
                        // A single undeclared identifier evaluates to its own text: expression
                        // "red" with no variable "red" gives the string "red". With Values given,
                        // or with more symbols, the result is NOT_SOLVED.
                        finalValues[i] = new GH_Variant(has_external_values || initialSymbols[i].Length != 1
                            ? NOT_SOLVED
                            : initialSymbols[i][0].m_token);
                    }
                    else if (!hasNotSolvedDep)
                    {
                        try
                        {
                            finalValues[i] = parsers[i].Evaluate();
                        }
                        catch
                        {
                            // A failed evaluation is marked unsolved. The iterative loop treats an
                            // unsolved dependency as unresolvable.
                            finalValues[i] = new GH_Variant(NOT_SOLVED);
                        }
                    }
                }
            }

            // Iteratively resolve remaining unevaluated scalar expressions
            while (HasPendingScalar(numberOfExpressions, finalValues, parsers))
            {
                bool progressed = false;
                for (int i = 0; i < numberOfExpressions; i++)
                {
                    if (finalValues[i] == null && parsers[i] != null)
                    {
                        // Bindings from an earlier pass are dropped, so each pass binds only
                        // current results.
                        parsers[i].ClearVariables();
                        bool unresolved = false;
                        bool needsDependency = false;
                        foreach (var t in initialSymbols[i])
                        {
                            if (t.m_class == GH_ParserTokenClass.Variable)
                            {
                                // Variables not in the map are skipped here, since the second pass
                                // already marked expressions with undeclared dependencies.
                                if (mapVarToIndex.TryGetValue(t.m_token, out var depIdx))
                                {
                                    // An empty or unsolved dependency result, such as a failed
                                    // evaluation, makes this expression unsolvable.
                                    if (finalValues[depIdx] != null && finalValues[depIdx].ToString() is "" or NOT_SOLVED)
                                    {
                                        // Dependency empty or unsolved → this expression cannot be solved
                                        unresolved = true;
                                        break;
                                    }
                                    // Dependency not yet evaluated: skip this expression for now
                                    // and retry on a later pass.
                                    if (finalValues[depIdx] == null)
                                    {
                                        needsDependency = true;
                                        break;
                                    }
                                    parsers[i].AddVariableEx(t.m_token, finalValues[depIdx]);
                                }
                            }
                        }
                        if (!needsDependency)
                        {
                            if (unresolved)
                            {
                                // Marking NOT_SOLVED does not count as progress. Only a successful
                                // evaluation keeps the loop going.
                                finalValues[i] = new GH_Variant(NOT_SOLVED);
                            }
                            else
                            {
                                try
                                {
                                    finalValues[i] = parsers[i].Evaluate();
                                    progressed = true;
                                }
                                catch
                                {
                                    finalValues[i] = new GH_Variant(NOT_SOLVED);
                                }
                            }
                        }
                    }
                }
                // Cycles end here: with a = "b+1" and b = "a+1", each waits on the other, nothing
                // evaluates, and both stay null and are output as their original text.
                if (!progressed) break;
            }

            // Two-phase expression processing:
            // Phase 1: Evaluate simple expressions and store results
            // Phase 2: For array expressions, split items and evaluate with known values from phase 1

            // Phase 1: Crear mapa de evaluación para expresiones no-array
            var envMap = new Dictionary<string, GH_Variant>(StringComparer.OrdinalIgnoreCase);
            
            // Name-to-value map for the array items. Keys are the Variables entries as given, not
            // the cleaned names, compared case-insensitively.
            for (int i = 0; i < variables.Count; i++)
            {
                GH_Variant value;
                if (has_external_values)
                {
                    value = new GH_Variant(values[i] ?? NOT_SOLVED);
                }
                else
                {
                    value = finalValues[i] ?? new GH_Variant(NOT_SOLVED);
                }
                try 
                { 
                    // Evaluated in place. On failure the unevaluated variant is still stored.
                    value.Evaluate();
                }
                catch { /* Mantener el valor original si falla la evaluación */ }
                
                envMap[variables[i]] = value;
            }

            // Phase 2: Procesar y serializar resultados
            var results = new List<object>();
            
            // Procesar expresiones en su orden original
            for (int i = 0; i < numberOfExpressions; i++)
            {
                var expr = expressions[i];
                
                // Verificar si es un array que necesita procesamiento
                if (!string.IsNullOrWhiteSpace(expr) && MireVia.Shared.Src.DataHelpers.IsArrayLiteral(expr))
                {
                    // Dividir el array en sus elementos y procesarlos en orden
                    var parts = SplitTopLevelArrayItems(expr);
                    var evalParts = new List<object>();
                    bool allOk = true;

                    // Evaluar cada elemento usando las variables ya evaluadas
                    foreach (var part in parts)
                    {
                        // Each item is evaluated on its own against the full map, so items may use
                        // any variable, including ones resolved by the scalar passes.
                        if (TryEvalWithEnv(part, envMap, out var res))
                        {
                            evalParts.Add(GrasshopperHelpers.VariantToNative(res));
                        }
                        else
                        {
                            allOk = false; // Mantener expresión original si falla algún elemento
                            break;
                        }
                    }

                    if (allOk)
                    {
                        // All item results are serialized together as one JSON array string.
                        results.Add(JsonConvert.SerializeObject(evalParts));
                    }
                    else
                    {
                        results.Add(expr); // Mantener expresión original si falla
                    }
                }
                else if (finalValues[i] != null)
                {
                    // Anadir resultado no-null directamente a resultados
                    if (finalValues[i].ToString() == NOT_SOLVED)
                    {
                        // "no se ha podido solucionar"
                        results.Add(expr);
                    }
                    else
                    {
                        // convert to native type
                        results.Add(GrasshopperHelpers.VariantToNative(finalValues[i]));
                    }
                    
                }
                else
                {
                    results.Add(expr); // Fallback al original
                }
            }

            DA.SetDataList(0, results);
        }

        /// <summary>
        /// Splits an array literal's inner text at commas outside brackets, braces, parentheses and
        /// quotes. Each item is trimmed and empty items are dropped, so "[a, f(1,2), 'x,y']" gives
        /// "a", "f(1,2)" and "'x,y'", and "[1,,2]" gives "1" and "2".
        /// </summary>
        private static List<string> SplitTopLevelArrayItems(string arrayLiteral)
        {
            var items = new List<string>();
            if (string.IsNullOrWhiteSpace(arrayLiteral)) return items;

            int start = 0, end = arrayLiteral.Length;
            // Remove outer brackets if present
            if (arrayLiteral[0] == '[' && arrayLiteral[end - 1] == ']')
            {
                start = 1;
                end -= 1;
            }

            var curr = new StringBuilder();
            int depthParen = 0, depthBracket = 0, depthBrace = 0;
            bool inString = false;
            char quote = '\0';

            for (int i = start; i < end; i++)
            {
                char ch = arrayLiteral[i];

                if (inString)
                {
                    curr.Append(ch);
                    // A quote preceded by a backslash does not end the string, and a string only
                    // closes on the same quote character that opened it.
                    if (ch == quote && !(i > start && arrayLiteral[i - 1] == '\\'))
                    {
                        inString = false;
                    }
                    continue;
                }

                if (ch == '"' || ch == '\'')
                {
                    inString = true;
                    quote = ch;
                    curr.Append(ch);
                    continue;
                }

                if (ch == '(') depthParen++;
                else if (ch == ')') depthParen = Math.Max(0, depthParen - 1);
                else if (ch == '[') depthBracket++;
                else if (ch == ']') depthBracket = Math.Max(0, depthBracket - 1);
                else if (ch == '{') depthBrace++;
                else if (ch == '}') depthBrace = Math.Max(0, depthBrace - 1);

                bool atTopLevel = depthParen == 0 && depthBracket == 0 && depthBrace == 0;
                if (ch == ',' && atTopLevel)
                {
                    items.Add(curr.ToString().Trim());
                    curr.Clear();
                    continue;
                }

                // Bracket and quote characters are kept in the item text; only the separating
                // commas are dropped.
                curr.Append(ch);
            }

            if (curr.Length > 0)
            {
                items.Add(curr.ToString().Trim());
            }

            return items.Where(s => s.Length > 0).ToList();
        }

        /// <summary>
        /// Parses one item with every single quote turned into a double quote, binds every map
        /// entry as a variable and evaluates. Returns false on blank text, a failed parse or an
        /// evaluation error, and then result is a default variant.
        /// </summary>
        private static bool TryEvalWithEnv(string expr, Dictionary<string, GH_Variant> env, out GH_Variant result)
        {
            result = new GH_Variant();
            if (string.IsNullOrWhiteSpace(expr)) return false;
            var parser = new GH_ExpressionParser();
            var e = GH_ExpressionSyntaxWriter.RewriteAll(expr.Replace("'", "\""));
            try { if (!parser.CacheSymbols(e)) return false; } catch { return false; }
            // Add variables
            foreach (var kv in env)
            {
                try
                {
                    var gv = kv.Value;
                    // Evaluates the shared map variant in place. An entry that fails to bind is
                    // skipped, and the item may still evaluate without it.
                    gv.Evaluate();
                    parser.AddVariableEx(kv.Key, gv);
                }
                catch { /* ignore bad variable */ }
            }
            try
            {
                result = parser.Evaluate();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True while any scalar expression has a parser but no result yet. Array literals have no
        /// parser and never count as pending.
        /// </summary>
        private static bool HasPendingScalar(int numberOfExpressions, GH_Variant[] finalValues, GH_ExpressionParser[] parsers)
        {
            for (int i = 0; i < numberOfExpressions; i++)
            {
                if (finalValues[i] == null && parsers[i] != null) return true;
            }
            return false;
        }

    }
}

using System.Text.RegularExpressions;

namespace MelraFen.Core.Optimization.PlSql;

/// <summary>
/// Simplified reaching-definition analysis over a PL/SQL control-flow graph: which variable
/// assignments can reach each statement. Drives loop-invariant detection. Scope:
///   • REACHING_DEFINITION   - assignments reaching a statement.
///   • LOOP_INVARIANT_CANDIDATE - a statement none of whose used variables are modified in
///     the loop body.
/// </summary>
public sealed class ReachingDefinitions
{
    private readonly PlSqlCfg _cfg;
    /// <summary>
    /// False when the CFG itself was incomplete or any analysis step threw; results are then
    /// partial and may be empty.
    /// </summary>
    public bool IsComplete { get; private set; }

    private readonly List<PlSqlDefinition> _defs = new();
    /// <summary>
    /// A statement can hold several definitions, e.g. one per INTO target of a SELECT or FETCH.
    /// </summary>
    private readonly Dictionary<int, List<int>> _defsByStatement = new();   // statement index -> def ids

    public IReadOnlyList<PlSqlDefinition> Definitions => _defs;
    public HashSet<string> KnownVariables { get; } = new(StringComparer.OrdinalIgnoreCase);

    private ReachingDefinitions(PlSqlCfg cfg) { _cfg = cfg; }

    /// <summary>
    /// Order matters: definitions need statement indexes, and Solve needs every definition
    /// collected before building gen and kill sets.
    /// </summary>
    public static ReachingDefinitions Analyze(PlSqlCfg cfg)
    {
        var a = new ReachingDefinitions(cfg);
        try
        {
            a.CollectVariables();
            a.CollectDefinitions();
            a.Solve();
            a.IsComplete = cfg.IsComplete;
        }
        catch { a.IsComplete = false; }
        return a;
    }

    // ---- local variable discovery ------------------------------------------------------------

    private static readonly Regex RxIdent = new(@"[A-Za-z_$#][A-Za-z0-9_$#]*", RegexOptions.Compiled);
    private static readonly Regex RxAssign = new(@"^\s*([A-Za-z_$#][A-Za-z0-9_$#]*)\s*:=\s*(.*?);?\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Lazy match stops at the first FROM, USING, semicolon or end of text, so "SELECT a INTO x, y
    /// FROM t" yields "x, y".
    /// </summary>
    private static readonly Regex RxInto = new(@"\bINTO\s+([^;]*?)\s+(?:FROM|USING|;|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// FETCH has no trailing clause, so everything after INTO up to an optional semicolon is the
    /// target list.
    /// </summary>
    private static readonly Regex RxFetchInto = new(@"\bINTO\s+(.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxForVar = new(@"^\s*FOR\s+([A-Za-z_$#][A-Za-z0-9_$#]*)\s+IN\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Takes the first identifier of a declaration, skipping an optional CURSOR keyword, so "CURSOR
    /// c IS ..." yields "c".
    /// </summary>
    private static readonly Regex RxDecl = new(@"^\s*(?:CURSOR\s+)?([A-Za-z_$#][A-Za-z0-9_$#]*)\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Only the first parenthesised group is read, so the text up to the first closing parenthesis
    /// forms the parameter list.
    /// </summary>
    private static readonly Regex RxParams = new(@"\(([^)]*)\)", RegexOptions.Compiled);

    private void CollectVariables()
    {
        foreach (var st in _cfg.Statements)
        {
            switch (st.Kind)
            {
                case PlSqlStatementKind.Declaration:
                    var d = RxDecl.Match(st.Text); if (d.Success) KnownVariables.Add(d.Groups[1].Value); break;
                case PlSqlStatementKind.Assignment:
                    var a = RxAssign.Match(st.Text); if (a.Success) KnownVariables.Add(a.Groups[1].Value); break;
                case PlSqlStatementKind.ForRangeLoop:
                case PlSqlStatementKind.ForCursorLoop:
                    var f = RxForVar.Match(st.Text); if (f.Success) KnownVariables.Add(f.Groups[1].Value); break;
                case PlSqlStatementKind.SelectInto:
                case PlSqlStatementKind.SelectBulkCollect:
                case PlSqlStatementKind.Fetch:
                    foreach (var v in IntoTargets(st)) KnownVariables.Add(v); break;
                case PlSqlStatementKind.ProcedureDecl:
                case PlSqlStatementKind.FunctionDecl:
                    var pm = RxParams.Match(st.Text);
                    if (pm.Success)
                        foreach (var p in pm.Groups[1].Value.Split(','))
                        {
                            // Takes the first identifier of each comma-separated piece, which is
                            // the parameter name in "p_id IN NUMBER".
                            var id = RxIdent.Match(p);
                            if (id.Success) KnownVariables.Add(id.Value);
                        }
                    break;
            }
        }
    }

    private static IEnumerable<string> IntoTargets(PlSqlStatement st)
    {
        // Each target is reduced to its first identifier, so "rec.field" yields "rec".
        var m = (st.Kind == PlSqlStatementKind.Fetch ? RxFetchInto : RxInto).Match(st.Text);
        if (!m.Success) yield break;
        foreach (var t in m.Groups[1].Value.Split(','))
        {
            var id = RxIdent.Match(t);
            if (id.Success) yield return id.Value;
        }
    }

    // ---- definitions -------------------------------------------------------------------------

    private void CollectDefinitions()
    {
        foreach (var st in _cfg.Statements)
        {
            switch (st.Kind)
            {
                case PlSqlStatementKind.Assignment:
                {
                    var m = RxAssign.Match(st.Text);
                    if (m.Success) AddDef(st, m.Groups[1].Value, m.Groups[2].Value);
                    break;
                }
                case PlSqlStatementKind.SelectInto:
                case PlSqlStatementKind.SelectBulkCollect:
                case PlSqlStatementKind.Fetch:
                    foreach (var v in IntoTargets(st)) AddDef(st, v, st.Text);
                    break;
                case PlSqlStatementKind.ForRangeLoop:
                case PlSqlStatementKind.ForCursorLoop:
                {
                    var m = RxForVar.Match(st.Text);
                    if (m.Success) AddDef(st, m.Groups[1].Value, st.Text);
                    break;
                }
            }
        }
    }

    private void AddDef(PlSqlStatement st, string variable, string expression)
    {
        var d = new PlSqlDefinition
        {
            Id = _defs.Count,
            StatementIndex = st.Index,
            Variable = variable.ToUpperInvariant(),
            Expression = expression,
            Line = st.Line
        };
        _defs.Add(d);
        // Appends to the existing list for this statement, or creates it on the first definition.
        if (!_defsByStatement.TryGetValue(st.Index, out var list)) _defsByStatement[st.Index] = list = new List<int>();
        list.Add(d.Id);
    }

    // ---- block-level reaching definitions ----------------------------------------------------

    // block index -> set of def ids reaching the block entry
    private readonly Dictionary<int, HashSet<int>> _in = new();

    private void Solve()
    {
        int n = _cfg.Blocks.Count;
        // per block: gen (last def per variable wins within block), kill (others on killed variables)
        var gen = new HashSet<int>[n];
        var kill = new HashSet<int>[n];
        // Both reaches and the block entry sets start empty, and the fixpoint only grows them from
        // there.
        var reaches = new HashSet<int>[n]; // defs that can reach the *end* of each block

        for (int i = 0; i < n; i++)
        {
            gen[i] = new HashSet<int>();
            kill[i] = new HashSet<int>();
            reaches[i] = new HashSet<int>();
            _in[i] = new HashSet<int>();

            // process block statements in order; later defs of the same variable override earlier ones.
            foreach (var st in _cfg.Blocks[i].Statements)
            {
                if (!_defsByStatement.TryGetValue(st.Index, out var defIds)) continue;
                foreach (var id in defIds)
                {
                    var variable = _defs[id].Variable;
                    // remove prior gens/kills for this variable within this block (last def wins)
                    gen[i].RemoveWhere(g => _defs[g].Variable == variable);
                    // Kill spans every other definition of the same variable program-wide,
                    // including earlier ones in this block.
                    foreach (var other in _defs)                       // any def of the same var kills others (including from predecessors)
                        if (other.Variable == variable && other.Id != id) kill[i].Add(other.Id);
                    gen[i].Add(id);
                }
            }
        }

        // iterate: in[b] = union of reaches[p] over preds; reaches[b] = gen ∪ (in − kill)
        bool changed = true; int guard = 0;
        // The guard caps the loop at 10,000 passes; a graph still changing after that keeps its
        // partial sets without marking IsComplete false.
        while (changed && guard++ < 10_000)
        {
            changed = false;
            for (int i = 0; i < n; i++)
            {
                var newIn = new HashSet<int>();
                // Blocks with no predecessors always get an empty entry set.
                foreach (int p in _cfg.Blocks[i].Predecessors) newIn.UnionWith(reaches[p]);
                if (!newIn.SetEquals(_in[i])) { _in[i] = newIn; changed = true; }

                var newReaches = new HashSet<int>(newIn);
                newReaches.ExceptWith(kill[i]);
                newReaches.UnionWith(gen[i]);
                if (!newReaches.SetEquals(reaches[i])) { reaches[i] = newReaches; changed = true; }
            }
        }
    }

    // ---- query API ---------------------------------------------------------------------------

    /// <summary>Definitions of <paramref name="variable"/> that can reach the start of the statement.</summary>
    public IReadOnlyList<PlSqlDefinition> ReachingDefsOf(int statementIndex, string variable)
    {
        var v = variable.ToUpperInvariant();
        int b = _cfg.BlockOf(statementIndex);
        // An unknown statement or a block with no computed entry set yields an empty list.
        if (b < 0 || !_in.TryGetValue(b, out var set)) return Array.Empty<PlSqlDefinition>();
        var reaching = new HashSet<int>(set);
        // any earlier def of v within the same block also reaches this point
        foreach (var st in _cfg.Blocks[b].Statements)
        {
            if (st.Index == statementIndex) break;
            if (!_defsByStatement.TryGetValue(st.Index, out var ids)) continue;
            // An earlier definition in the same block replaces everything reaching the block entry
            // for v.
            foreach (var id in ids) if (_defs[id].Variable == v) { reaching.RemoveWhere(r => _defs[r].Variable == v); reaching.Add(id); }
        }
        return reaching.Select(i => _defs[i]).Where(d => d.Variable == v).ToList();
    }

    /// <summary>Local variables read by a statement (identifier scan; assignment RHS only when the text is an assignment).</summary>
    public IReadOnlyList<string> VariablesUsedBy(PlSqlStatement st)
    {
        var text = st.Text;
        var assign = RxAssign.Match(text);
        // For an assignment only the right-hand side counts as a read, so in "x := x + 1" x still
        // counts, taken from the RHS.
        if (assign.Success) text = assign.Groups[2].Value;
        // A variable the statement itself defines is excluded from the reads, e.g. the FOR loop
        // variable or INTO targets; an assignment keeps every read of its RHS.
        var defined = st.Kind == PlSqlStatementKind.Assignment
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(DefinedBy(st), StringComparer.OrdinalIgnoreCase);
        var used = new List<string>();
        foreach (Match m in RxIdent.Matches(text))
        {
            var name = m.Value;
            if (!KnownVariables.Contains(name) || defined.Contains(name)) continue;
            // Names are returned upper-cased and without duplicates, whatever case they had in the
            // text.
            if (!used.Contains(name, StringComparer.OrdinalIgnoreCase)) used.Add(name.ToUpperInvariant());
        }
        return used;
    }

    /// <summary>Variables defined by a statement.</summary>
    public IReadOnlyList<string> DefinedBy(PlSqlStatement st) => st.Kind switch
    {
        PlSqlStatementKind.Assignment => RxAssign.Match(st.Text) is { Success: true } m ? new[] { m.Groups[1].Value } : Array.Empty<string>(),
        PlSqlStatementKind.SelectInto or PlSqlStatementKind.SelectBulkCollect or PlSqlStatementKind.Fetch => IntoTargets(st).ToList(),
        PlSqlStatementKind.ForRangeLoop or PlSqlStatementKind.ForCursorLoop =>
            RxForVar.Match(st.Text) is { Success: true } m2 ? new[] { m2.Groups[1].Value } : Array.Empty<string>(),
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// True when every variable used by <paramref name="st"/> is unchanged inside the loop body,
    /// i.e. the statement computes the same value on every iteration.
    /// </summary>
    public bool IsLoopInvariant(PlSqlStatement st, PlSqlNaturalLoop loop)
    {
        // variables (re)defined inside the loop
        var modified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any definition in any block of the loop, including st itself, marks that variable as
        // modified.
        foreach (int b in loop.Blocks)
            foreach (var s in _cfg.Blocks[b].Statements)
                if (_defsByStatement.TryGetValue(s.Index, out var ids))
                    foreach (var id in ids) modified.Add(_defs[id].Variable);

        // A statement with no known-variable reads is always reported invariant.
        foreach (var v in VariablesUsedBy(st))
            if (modified.Contains(v)) return false;
        return true;
    }
}

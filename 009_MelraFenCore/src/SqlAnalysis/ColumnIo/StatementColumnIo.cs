/*
 * Records which table columns one SQL statement reads and writes, which tables it touches, and the
 * places it cannot work out. AnalyzeSql masks bind variables, tokenizes the text, rejects WITH
 * statements and hands the tokens to Dispatch, which picks a handler from the leading keyword.
 * Each handler builds a ColumnIoScope of the tables and aliases that are visible, then harvests
 * column references from its clause token ranges. Each reference is resolved to a table through
 * the scope or the column dictionary. Results go into the caller's lists; hash sets drop
 * duplicates, and a cap limits accesses. Parenthesised SELECTs are analysed recursively in child
 * scopes chained to the enclosing scope.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using MelraFen.Core.RelationalAlgebra;

namespace MelraFen.Core.SqlAnalysis.ColumnIo;

public sealed class StatementColumnIo
{
    /// <summary>
    /// Caller-owned list of column accesses, filled only through Add, which consults _seenAcc for
    /// duplicates and stops at _maxAccesses.
    /// </summary>
    private readonly List<ColumnAccess> _acc;
    /// <summary>
    /// Caller-owned list of unresolved items; AddUnknown drops duplicates with a linear Contains
    /// scan rather than a set.
    /// </summary>
    private readonly List<ColumnIoUnknown> _unk;
    /// <summary>
    /// Caller-owned list of table touches; Touch uses _seenTouch so each distinct touch is appended
    /// once.
    /// </summary>
    private readonly List<ColumnIoTableTouch> _touch;
    /// <summary>
    /// May be null: ResolveTable and ExpandStar both check for that. It is used to settle an
    /// unqualified column between several tables and to expand stars into column names.
    /// </summary>
    private readonly ColumnIoDictionary _dict;
    /// <summary>
    /// Passed to ColumnRefExtractor.Scan when harvesting expressions. IsSingleRecordName looks
    /// tokens up here in upper case, so entries are expected in upper case.
    /// </summary>
    private readonly IReadOnlySet<string> _skip;
    /// <summary>
    /// Once _acc holds this many entries, further accesses are dropped and CapReached is set;
    /// unknowns and touches have no cap.
    /// </summary>
    private readonly int _maxAccesses;
    /// <summary>
    /// Never cleared, so an access already recorded by an earlier AnalyzeSql call on this instance
    /// is not recorded again.
    /// </summary>
    private readonly HashSet<ColumnAccess> _seenAcc = new();
    /// <summary>
    /// Never cleared either; a touch carries line and member, so the same table at another line
    /// counts as a new touch.
    /// </summary>
    private readonly HashSet<ColumnIoTableTouch> _seenTouch = new();
    /// <summary>
    /// Masked text of the statement under analysis, used as the raw text of unknowns raised while
    /// expanding stars.
    /// </summary>
    private string _statementText = string.Empty;

    /// <summary>
    /// Keeps references to the caller's lists, so every result is visible to the caller as soon as
    /// it is added.
    /// </summary>
    public StatementColumnIo(List<ColumnAccess> accesses, List<ColumnIoUnknown> unknowns, List<ColumnIoTableTouch> tables, ColumnIoDictionary dict, IReadOnlySet<string> skipNames, int maxAccesses)
    {
        _acc = accesses; _unk = unknowns; _touch = tables; _dict = dict; _skip = skipNames; _maxAccesses = maxAccesses;
    }

    /// <summary>
    /// A blank table name records nothing, and a null owner is stored as empty. isWrite is true for
    /// DML targets and false for FROM and USING sources.
    /// </summary>
    private void Touch(string owner, string table, ColumnIoContext ctx, bool isWrite)
    {
        if (string.IsNullOrEmpty(table)) return;
        var t = new ColumnIoTableTouch(owner ?? string.Empty, table, ctx.Line, ctx.Member, isWrite);
        if (_seenTouch.Add(t)) _touch.Add(t);
    }

    /// <summary>
    /// Stays true for the life of the instance once the cap has dropped any access.
    /// </summary>
    public bool CapReached { get; private set; }

    /// <summary>
    /// Returns true only when a handler recognised the statement and the parentheses balanced.
    /// Accesses found before a failure stay in the lists. Blank input and an empty token list
    /// return false without recording anything.
    /// </summary>
    public bool AnalyzeSql(string sql, ColumnIoContext ctx)
    {
        if (string.IsNullOrWhiteSpace(sql)) return false;
        // Bind names become spaces of the same length, so they never look like columns and token
        // offsets still index the masked text kept in _statementText.
        sql = MaskBinds(sql);
        _statementText = sql;
        List<RaToken> t;
        try { t = RaTokenizer.Tokenize(sql); }
        catch { AddUnknown(ColumnIoUnknownKind.ParseFailed, null, null, ctx, sql); return false; }
        if (t.Count == 0) return false;
        var all = new TokenRange(0, t.Count);
        int start = FirstWordIndex(t, all);
        // A statement opening with WITH is recorded as CteNotSupported and not analysed further.
        if (start >= 0 && t[start].Is("WITH")) { AddUnknown(ColumnIoUnknownKind.CteNotSupported, null, null, ctx, sql); return false; }
        bool balanced = ParensBalanced(t);
        // Unbalanced text is still analysed for whatever can be found, but the ParseFailed entry
        // is recorded and the result is forced to false.
        if (!balanced) AddUnknown(ColumnIoUnknownKind.ParseFailed, null, null, ctx, sql);
        // An exception from any handler becomes a ParseFailed unknown for the whole statement;
        // entries added before the throw are kept.
        try { return Dispatch(sql, t, all, ctx, null) && balanced; }
        catch (System.Exception) { AddUnknown(ColumnIoUnknownKind.ParseFailed, null, null, ctx, sql); return false; }
    }

    /// <summary>
    /// SELECT receives the whole range, because DoSelect splits set operations across all of it.
    /// The DML handlers receive a range starting at their keyword. FORALL skips to the first
    /// top-level DML keyword and marks the context as bulk. Any other leading word returns false
    /// and records no unknown.
    /// </summary>
    private bool Dispatch(string sql, List<RaToken> t, TokenRange r, ColumnIoContext ctx, ColumnIoScope parent)
    {
        int i = FirstWordIndex(t, r);
        if (i < 0) return false;
        if (t[i].Is("SELECT")) return DoSelect(sql, t, r, ctx, parent);
        if (t[i].Is("INSERT")) return DoInsert(sql, t, new TokenRange(i, r.End), ctx, parent);
        if (t[i].Is("UPDATE")) return DoUpdate(sql, t, new TokenRange(i, r.End), ctx, parent);
        if (t[i].Is("DELETE")) return DoDelete(sql, t, new TokenRange(i, r.End), ctx, parent);
        if (t[i].Is("MERGE")) return DoMerge(sql, t, new TokenRange(i, r.End), ctx, parent);
        if (t[i].Is("FORALL"))
        {
            int sub = SqlClauseSlicer.FindTopLevelWord(t, r, new[] { "INSERT", "UPDATE", "DELETE", "MERGE" });
            return sub < 0 ? false : Dispatch(sql, t, new TokenRange(sub, r.End), ctx.WithBulk(), parent);
        }
        return false;
    }

    /// <summary>
    /// Each branch of a UNION-style set operation gets its own scope under parent. The result is
    /// true if at least one branch could be sliced into clauses.
    /// </summary>
    private bool DoSelect(string sql, List<RaToken> t, TokenRange r, ColumnIoContext ctx, ColumnIoScope parent)
    {
        bool any = false;
        foreach (var seg in SqlClauseSlicer.SplitSetOperations(t, r))
        {
            var b = SqlClauseSlicer.SliceSelect(t, seg);
            if (b == null) continue;
            any = true;
            // The scope is built before any clause is harvested, so FROM tables and derived-table
            // outputs are in place when the select list and filters resolve against it.
            var scope = BuildScope(sql, t, b.From, ctx, parent);
            Harvest(sql, t, b.SelectList, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Projection, expandStars: true);
            Harvest(sql, t, b.Where, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Filter);
            Harvest(sql, t, b.Having, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Filter);
            Harvest(sql, t, b.GroupBy, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Group);
            Harvest(sql, t, b.OrderBy, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Order);
            Harvest(sql, t, b.ConnectBy, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Filter);
            Harvest(sql, t, b.StartWith, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Filter);
            // Nested SELECTs are searched for only in WHERE, HAVING and the select list; each is
            // analysed with this scope as its parent, so correlated references can resolve
            // outward.
            HarvestSubqueries(sql, t, b.Where, scope, ctx);
            HarvestSubqueries(sql, t, b.Having, scope, ctx);
            HarvestSubqueries(sql, t, b.SelectList, scope, ctx);
        }
        return any;
    }

    /// <summary>
    /// Real tables are added to the scope and touched as reads. A derived table is analysed through
    /// InnerSelect. If it has an alias, the columns InnerSelect could trace are stored under that
    /// alias, so that alias.col later resolves to a base table.
    /// </summary>
    private ColumnIoScope BuildScope(string sql, List<RaToken> t, TokenRange from, ColumnIoContext ctx, ColumnIoScope parent)
    {
        var scope = new ColumnIoScope(parent);
        if (from.IsEmpty) return scope;
        var f = SqlClauseSlicer.ParseFrom(t, from);
        foreach (var tr in f.Tables)
        {
            scope.Add(tr);
            if (!tr.IsSubquery) Touch(tr.Owner, tr.Table, ctx, false);
            else
            {
                // The new scope is passed as the outer scope, so the derived table can see tables
                // listed before it in the same FROM.
                var outputs = InnerSelect(sql, t, tr.Subquery, ctx, scope);
                if (!string.IsNullOrEmpty(tr.Alias) && outputs != null) scope.SubqueryOutputs[tr.Alias] = outputs;
            }
        }
        // Join conditions are harvested only after every FROM item has been added, so a condition
        // can refer to a table listed later.
        foreach (var j in f.JoinConditions) Harvest(sql, t, j, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Join);
        // A FROM clause the slicer marked broken is recorded as ParseFailed with its text, but the
        // partial scope is still returned and used.
        if (f.Broken) AddUnknown(ColumnIoUnknownKind.ParseFailed, null, null, ctx, Slice(sql, t, from));
        return scope;
    }

    /// <summary>
    /// Analyses a derived-table query in the same way as DoSelect but only for its first
    /// set-operation branch. It returns a map from output column name to base table, or null when
    /// that branch cannot be sliced.
    /// </summary>
    private Dictionary<string, ColumnOrigin>? InnerSelect(string sql, List<RaToken> t, TokenRange r, ColumnIoContext ctx, ColumnIoScope outer)
    {
        var segs = SqlClauseSlicer.SplitSetOperations(t, r);
        var b = SqlClauseSlicer.SliceSelect(t, segs[0]);
        if (b == null) return null;
        var scope = BuildScope(sql, t, b.From, ctx, outer);
        Harvest(sql, t, b.SelectList, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Projection, expandStars: true);
        Harvest(sql, t, b.Where, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Filter);
        Harvest(sql, t, b.Having, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Filter);
        Harvest(sql, t, b.GroupBy, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Group);
        Harvest(sql, t, b.OrderBy, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Order);
        Harvest(sql, t, b.ConnectBy, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Filter);
        Harvest(sql, t, b.StartWith, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Filter);
        HarvestSubqueries(sql, t, b.Where, scope, ctx);
        HarvestSubqueries(sql, t, b.Having, scope, ctx);
        HarvestSubqueries(sql, t, b.SelectList, scope, ctx);
        // Keys ignore case. A select item enters the map only if it has one or three tokens, at
        // least one word token and exactly one column reference, and that reference resolves with
        // Resolved confidence.
        var map = new Dictionary<string, ColumnOrigin>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var item in SplitTopLevel(t, b.SelectList))
        {
            int count = CountTokens(t, item);
            if (FirstWordIndex(t, item) < 0 || count != 1 && count != 3) continue;
            var scan = ColumnRefExtractor.Scan(t, item, sql, _skip);
            if (scan.Columns.Count != 1) continue;
            var c = scan.Columns[0];
            var res = ResolveTable(c.Qualifier, c.Name, scope);
            // Example: for "SELECT id FROM emp", "id" is one token, and with emp as the only table
            // it resolves there, giving map["id"] = emp.id. Items that fail to resolve are simply
            // left out.
            if (res.Confidence == ColumnIoConfidence.Resolved) map[c.Name] = new ColumnOrigin(res.Owner, res.Table, c.Name);
        }
        return map;
    }

    /// <summary>
    /// Finds each "(" directly followed by SELECT and analyses the bracketed range as a SELECT
    /// whose parent is the given scope. Other brackets are stepped into, so a SELECT nested inside
    /// them is still found.
    /// </summary>
    private void HarvestSubqueries(string sql, List<RaToken> t, TokenRange r, ColumnIoScope scope, ColumnIoContext ctx)
    {
        if (r.IsEmpty) return;
        for (int i = r.Start; i < r.End && i < t.Count; i++)
        {
            if (!t[i].IsSymbol("(")) continue;
            int j = SqlClauseSlicer.MatchParen(t, i, r.End);
            if (j < 0) continue;
            int k = i + 1;
            // Jumping to the closing bracket leaves deeper SELECTs to the recursive DoSelect, so
            // they are not analysed twice. A bracket without a match is skipped.
            if (k < j && t[k].Is("SELECT")) { DoSelect(sql, t, new TokenRange(k, j), ctx, scope); i = j; }
        }
    }

    /// <summary>
    /// Handles single-table INSERT. The target is touched as a write. Listed columns become
    /// Out/InsertTarget accesses, and a VALUES list or SELECT supplies the In accesses. Returns
    /// true once a target name was read, even if later parts were only partly understood.
    /// </summary>
    private bool DoInsert(string sql, List<RaToken> t, TokenRange r, ColumnIoContext ctx, ColumnIoScope parent)
    {
        int p = r.Start + 1;
        // INSERT ALL and INSERT FIRST are recorded as ParseFailed and not analysed.
        if (p < r.End && (t[p].Is("ALL") || t[p].Is("FIRST"))) { AddUnknown(ColumnIoUnknownKind.ParseFailed, null, null, ctx, Slice(sql, t, r)); return false; }
        if (p < r.End && t[p].Is("INTO")) p++;
        var (owner, table) = SqlClauseSlicer.ReadQualifiedName(t, ref p, r.End);
        if (table.Length == 0) { AddUnknown(ColumnIoUnknownKind.ParseFailed, null, null, ctx, Slice(sql, t, r)); return false; }
        Touch(owner, table, ctx, true);
        var scope = new ColumnIoScope(parent);
        scope.Add(new SqlTableRef { Owner = owner, Table = table });
        // A word right after the table name that is not "(", VALUES or SELECT is tried as an
        // alias; if ReadAlias reads nothing, the position is restored.
        if (p < r.End && !t[p].IsSymbol("(") && t[p].Kind == RaTokenKind.Word && !t[p].Is("VALUES") && !t[p].Is("SELECT"))
        {
            int save = p;
            string alias = SqlClauseSlicer.ReadAlias(t, ref p, r.End);
            if (alias.Length > 0) scope.Add(new SqlTableRef { Owner = owner, Table = table, Alias = alias });
            else p = save;
        }
        bool cols = false;
        if (p < r.End && t[p].IsSymbol("("))
        {
            int close = SqlClauseSlicer.MatchParen(t, p, r.End);
            if (close < 0) { AddUnknown(ColumnIoUnknownKind.ParseFailed, owner, table, ctx, Slice(sql, t, r)); return false; }
            // A bracket that opens with SELECT or WITH is a source query, not a column list, so it
            // is left for the SELECT search below.
            if (p + 1 < close && !(t[p + 1].Is("SELECT") || t[p + 1].Is("WITH")))
            {
                cols = true;
                // Column names are scanned with no skip set, so a name that is in _skip still
                // counts as a target column.
                foreach (var item in SplitTopLevel(t, new TokenRange(p + 1, close)))
                    foreach (var c in ColumnRefExtractor.Scan(t, item, sql, null).Columns)
                        AddResolved(c, scope, ctx, ColumnIoDirection.Out, ColumnIoRole.InsertTarget);
                p = close + 1;
            }
        }
        // Without a column list, the target columns cannot be named, so an InsertNoColumnList
        // unknown is recorded even when VALUES follows.
        if (!cols) AddUnknown(ColumnIoUnknownKind.InsertNoColumnList, owner, table, ctx, Slice(sql, t, r));
        int valuesIdx = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(p, r.End), new[] { "VALUES" });
        int selectIdx = FindTopLevelSelect(t, new TokenRange(p, r.End));
        int returning = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(p, r.End), new[] { "RETURNING" });
        // Whichever of VALUES and SELECT comes first at top level decides the source. Example: in
        // "INSERT INTO t (a) SELECT b FROM s", valuesIdx is -1, so the SELECT branch runs.
        if (valuesIdx >= 0 && (selectIdx < 0 || valuesIdx < selectIdx))
        {
            int open = valuesIdx + 1;
            // VALUES with no bracket after it is taken as a record insert.
            if (open >= r.End || !t[open].IsSymbol("(")) { AddUnknown(ColumnIoUnknownKind.RecordInsert, owner, table, ctx, Slice(sql, t, r)); }
            else
            {
                int close = SqlClauseSlicer.MatchParen(t, open, r.End);
                if (close < 0) AddUnknown(ColumnIoUnknownKind.ParseFailed, owner, table, ctx, Slice(sql, t, r));
                else
                {
                    var vr = new TokenRange(open + 1, close);
                    // With no column list, a single name from the skip set is treated as a record
                    // variable rather than as values.
                    if (!cols && IsSingleRecordName(t, vr)) AddUnknown(ColumnIoUnknownKind.RecordInsert, owner, table, ctx, Slice(sql, t, r));
                    else
                    {
                        Harvest(sql, t, vr, scope, ctx, ColumnIoDirection.In, ColumnIoRole.ValueSource);
                        HarvestSubqueries(sql, t, vr, scope, ctx);
                    }
                }
            }
        }
        else if (selectIdx >= 0)
        {
            // The source query stops at RETURNING when that comes after it; when RETURNING is
            // absent, returning is -1 and the query runs to the end.
            int end = returning > selectIdx ? returning : r.End;
            // The source query resolves against the outer scope, not the insert scope, so its
            // columns cannot bind to the target table.
            DoSelect(sql, t, new TokenRange(selectIdx, end), ctx, parent);
        }
        if (returning >= 0) HarvestReturning(sql, t, new TokenRange(returning + 1, r.End), scope, ctx);
        return true;
    }

    /// <summary>
    /// Handles UPDATE of a named table. SET assignments give Out/UpdateSet accesses for the left
    /// sides and In accesses for the right sides; WHERE and RETURNING are read as inputs. UPDATE of
    /// a bracketed subquery is recorded as SubqueryOpaque and returns false.
    /// </summary>
    private bool DoUpdate(string sql, List<RaToken> t, TokenRange r, ColumnIoContext ctx, ColumnIoScope parent)
    {
        int p = r.Start + 1;
        if (p < r.End && t[p].IsSymbol("(")) { AddUnknown(ColumnIoUnknownKind.SubqueryOpaque, null, null, ctx, Slice(sql, t, r)); return false; }
        var (owner, table) = SqlClauseSlicer.ReadQualifiedName(t, ref p, r.End);
        if (table.Length == 0) { AddUnknown(ColumnIoUnknownKind.ParseFailed, null, null, ctx, Slice(sql, t, r)); return false; }
        Touch(owner, table, ctx, true);
        var scope = new ColumnIoScope(parent);
        scope.Add(new SqlTableRef { Owner = owner, Table = table });
        string alias = SqlClauseSlicer.ReadAlias(t, ref p, r.End);
        if (alias.Length > 0) scope.Add(new SqlTableRef { Owner = owner, Table = table, Alias = alias });
        int setIdx = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(p, r.End), new[] { "SET" });
        // A missing SET is a ParseFailed, and the statement returns false.
        if (setIdx < 0) { AddUnknown(ColumnIoUnknownKind.ParseFailed, owner, table, ctx, Slice(sql, t, r)); return false; }
        int whereIdx = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(setIdx, r.End), new[] { "WHERE" });
        int ret = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(setIdx, r.End), new[] { "RETURNING" });
        int setEnd = r.End;
        if (whereIdx >= 0) setEnd = whereIdx;
        // The SET list ends at the earlier of WHERE and RETURNING. Example: in "SET a = 1
        // RETURNING a", whereIdx is -1, so setEnd first takes r.End and is then pulled back to
        // ret.
        if (ret >= 0 && ret < setEnd) setEnd = ret;
        HarvestAssignments(sql, t, new TokenRange(setIdx + 1, setEnd), scope, ctx, ColumnIoRole.UpdateSet, owner, table);
        if (whereIdx >= 0)
        {
            // WHERE runs up to RETURNING when that follows it, otherwise to the end of the
            // statement.
            int wEnd = ret > whereIdx ? ret : r.End;
            var wr = new TokenRange(whereIdx + 1, wEnd);
            Harvest(sql, t, wr, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Filter);
            HarvestSubqueries(sql, t, wr, scope, ctx);
        }
        if (ret >= 0) HarvestReturning(sql, t, new TokenRange(ret + 1, r.End), scope, ctx);
        return true;
    }

    /// <summary>
    /// Handles DELETE with an optional FROM keyword. The target is touched as a write, and only the
    /// WHERE and RETURNING clauses produce column accesses, all of them inputs.
    /// </summary>
    private bool DoDelete(string sql, List<RaToken> t, TokenRange r, ColumnIoContext ctx, ColumnIoScope parent)
    {
        int p = r.Start + 1;
        if (p < r.End && t[p].Is("FROM")) p++;
        var (owner, table) = SqlClauseSlicer.ReadQualifiedName(t, ref p, r.End);
        if (table.Length == 0) { AddUnknown(ColumnIoUnknownKind.ParseFailed, null, null, ctx, Slice(sql, t, r)); return false; }
        Touch(owner, table, ctx, true);
        var scope = new ColumnIoScope(parent);
        scope.Add(new SqlTableRef { Owner = owner, Table = table });
        string alias = SqlClauseSlicer.ReadAlias(t, ref p, r.End);
        if (alias.Length > 0) scope.Add(new SqlTableRef { Owner = owner, Table = table, Alias = alias });
        int whereIdx = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(p, r.End), new[] { "WHERE" });
        int ret = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(p, r.End), new[] { "RETURNING" });
        if (whereIdx >= 0)
        {
            int wEnd = ret > whereIdx ? ret : r.End;
            var wr = new TokenRange(whereIdx + 1, wEnd);
            Harvest(sql, t, wr, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Filter);
            HarvestSubqueries(sql, t, wr, scope, ctx);
        }
        if (ret >= 0) HarvestReturning(sql, t, new TokenRange(ret + 1, r.End), scope, ctx);
        return true;
    }

    /// <summary>
    /// Handles MERGE. The target is touched as a write and its source table or subquery is added to
    /// the scope. The ON condition is read as a join, and each top-level WHEN branch is analysed as
    /// an UPDATE SET or an INSERT. Returns true whenever a target name was read.
    /// </summary>
    private bool DoMerge(string sql, List<RaToken> t, TokenRange r, ColumnIoContext ctx, ColumnIoScope parent)
    {
        int p = r.Start + 1;
        if (p < r.End && t[p].Is("INTO")) p++;
        var (owner, table) = SqlClauseSlicer.ReadQualifiedName(t, ref p, r.End);
        if (table.Length == 0) { AddUnknown(ColumnIoUnknownKind.ParseFailed, null, null, ctx, Slice(sql, t, r)); return false; }
        Touch(owner, table, ctx, true);
        var scope = new ColumnIoScope(parent);
        scope.Add(new SqlTableRef { Owner = owner, Table = table });
        string alias = SqlClauseSlicer.ReadAlias(t, ref p, r.End);
        if (alias.Length > 0) scope.Add(new SqlTableRef { Owner = owner, Table = table, Alias = alias });
        int usingIdx = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(p, r.End), new[] { "USING" });
        if (usingIdx >= 0)
        {
            int u = usingIdx + 1;
            if (u < r.End && t[u].IsSymbol("("))
            {
                int close = SqlClauseSlicer.MatchParen(t, u, r.End);
                if (close > 0)
                {
                    int ap = close + 1;
                    string a = SqlClauseSlicer.ReadAlias(t, ref ap, r.End);
                    // The source subquery is analysed before its own table reference is added, so
                    // its inner scope sees the target table but not itself. Its traceable outputs
                    // are stored under the alias read after the closing bracket.
                    var o = InnerSelect(sql, t, new TokenRange(u + 1, close), ctx, scope);
                    var tr = new SqlTableRef { Alias = a, Subquery = new TokenRange(u + 1, close) };
                    scope.Add(tr);
                    if (o != null && a.Length > 0) scope.SubqueryOutputs[a] = o;
                    p = ap;
                }
            }
            else
            {
                // A named source table is touched as a read. Only when a name was read does p move
                // past it, so the ON and WHEN searches start after the source.
                var (o2, t2) = SqlClauseSlicer.ReadQualifiedName(t, ref u, r.End);
                if (t2.Length > 0)
                {
                    string a = SqlClauseSlicer.ReadAlias(t, ref u, r.End);
                    scope.Add(new SqlTableRef { Owner = o2, Table = t2, Alias = a });
                    Touch(o2, t2, ctx, false);
                    p = u;
                }
            }
        }
        int onIdx = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(p, r.End), new[] { "ON" });
        int whenIdx = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(p, r.End), new[] { "WHEN" });
        if (onIdx >= 0)
        {
            TokenRange or;
            // A bracketed ON condition takes just the inside of the brackets. Otherwise it runs to
            // the first WHEN; whenIdx is -1 when there is none, so it runs to the end.
            if (onIdx + 1 < r.End && t[onIdx + 1].IsSymbol("(") && SqlClauseSlicer.MatchParen(t, onIdx + 1, r.End) is int onClose && onClose > 0)
                or = new TokenRange(onIdx + 2, onClose);
            else or = new TokenRange(onIdx + 1, whenIdx > 0 ? whenIdx : r.End);
            Harvest(sql, t, or, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Join);
        }
        var whenIdxes = TopLevelWords(t, new TokenRange(p, r.End), "WHEN");
        for (int w = 0; w < whenIdxes.Count; w++)
        {
            int start = whenIdxes[w];
            // Each branch runs from its WHEN to the next top-level WHEN, or to the end of the
            // statement.
            int end = w + 1 < whenIdxes.Count ? whenIdxes[w + 1] : r.End;
            var wr = new TokenRange(start, end);
            int updIdx = SqlClauseSlicer.FindTopLevelWord(t, wr, new[] { "UPDATE" });
            int insIdx = SqlClauseSlicer.FindTopLevelWord(t, wr, new[] { "INSERT" });
            if (updIdx >= 0)
            {
                int setIdx = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(updIdx, end), new[] { "SET" });
                if (setIdx >= 0)
                {
                    int whereIdx2 = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(setIdx, end), new[] { "WHERE" });
                    // The SET list ends at a WHERE or at a DELETE before it. The WHERE range runs
                    // to the end of the branch.
                    int condEnd = whereIdx2 >= 0 ? whereIdx2 : end;
                    int deleteIdx = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(setIdx, condEnd), new[] { "DELETE" });
                    if (deleteIdx >= 0) condEnd = deleteIdx;
                    // Left-hand columns are recorded with the MergeTarget role. Both sides resolve
                    // in the merge scope, which holds the target and the source.
                    HarvestAssignments(sql, t, new TokenRange(setIdx + 1, condEnd), scope, ctx, ColumnIoRole.MergeTarget, owner, table);
                    if (whereIdx2 >= 0) Harvest(sql, t, new TokenRange(whereIdx2 + 1, end), scope, ctx, ColumnIoDirection.In, ColumnIoRole.Filter);
                }
            }
            else if (insIdx >= 0)
            {
                // The insert column list resolves in a fresh scope that holds only the target
                // table and has no parent, so source tables cannot compete for those names.
                var fp = new ColumnIoScope(null);
                fp.Add(new SqlTableRef { Owner = owner, Table = table });
                int open = insIdx + 1;
                int valuesIdx = SqlClauseSlicer.FindTopLevelWord(t, new TokenRange(insIdx, end), new[] { "VALUES" });
                if (open < end && t[open].IsSymbol("("))
                {
                    int vclose = SqlClauseSlicer.MatchParen(t, open, end);
                    if (vclose > 0)
                    {
                        foreach (var item in SplitTopLevel(t, new TokenRange(open + 1, vclose)))
                            foreach (var c in ColumnRefExtractor.Scan(t, item, sql, null).Columns)
                                AddResolved(c, fp, ctx, ColumnIoDirection.Out, ColumnIoRole.InsertTarget);
                    }
                }
                else AddUnknown(ColumnIoUnknownKind.InsertNoColumnList, owner, table, ctx, Slice(sql, t, wr));
                if (valuesIdx >= 0 && valuesIdx + 1 < end && t[valuesIdx + 1].IsSymbol("("))
                {
                    int vcl = SqlClauseSlicer.MatchParen(t, valuesIdx + 1, end);
                    // VALUES expressions resolve in the full merge scope, because they normally
                    // refer to source columns.
                    if (vcl > 0) Harvest(sql, t, new TokenRange(valuesIdx + 2, vcl), scope, ctx, ColumnIoDirection.In, ColumnIoRole.ValueSource);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Scans a token range with the skip set and records each column reference through AddResolved.
    /// Stars are always expanded; expandStars only changes their role to Projection instead of the
    /// clause's role.
    /// </summary>
    private void Harvest(string sql, List<RaToken> t, TokenRange r, ColumnIoScope scope, ColumnIoContext ctx,
        ColumnIoDirection dir, ColumnIoRole role, bool expandStars = false)
    {
        if (r.IsEmpty) return;
        var scan = ColumnRefExtractor.Scan(t, r, sql, _skip);
        foreach (var c in scan.Columns) AddResolved(c, scope, ctx, dir, role);
        foreach (var s in scan.Stars) ExpandStar(s, scope, ctx, expandStars ? ColumnIoRole.Projection : role, _statementText);
    }

    /// <summary>
    /// In "RETURNING a, b INTO x, y", only a and b are harvested as inputs; the part after INTO is
    /// left out.
    /// </summary>
    private void HarvestReturning(string sql, List<RaToken> t, TokenRange r, ColumnIoScope scope, ColumnIoContext ctx)
    {
        int into = SqlClauseSlicer.FindTopLevelWord(t, r, new[] { "INTO" });
        var part = into >= 0 ? new TokenRange(r.Start, into) : r;
        Harvest(sql, t, part, scope, ctx, ColumnIoDirection.In, ColumnIoRole.Returning);
    }

    /// <summary>
    /// Splits the list at top-level commas and each item at its top-level "=". The left side gives
    /// Out accesses with outRole, and the right side gives In/ValueSource accesses plus any nested
    /// SELECTs. An item without "=" is recorded as ParseFailed and skipped. "(a, b) = (SELECT ...)"
    /// stays one item, because commas inside brackets do not split, so both a and b become outputs.
    /// </summary>
    private void HarvestAssignments(string sql, List<RaToken> t, TokenRange r, ColumnIoScope scope, ColumnIoContext ctx,
        ColumnIoRole outRole, string owner, string table)
    {
        if (r.IsEmpty) return;
        foreach (var item in SplitTopLevel(t, r))
        {
            int eq = SqlClauseSlicer.FindTopLevelSymbol(t, item, "=");
            if (eq < 0) { AddUnknown(ColumnIoUnknownKind.ParseFailed, owner, table, ctx, Slice(sql, t, item)); continue; }
            var lhs = new TokenRange(item.Start, eq);
            var rhs = new TokenRange(eq + 1, item.End);
            foreach (var c in ColumnRefExtractor.Scan(t, lhs, sql, null).Columns) AddResolved(c, scope, ctx, ColumnIoDirection.Out, outRole);
            Harvest(sql, t, rhs, scope, ctx, ColumnIoDirection.In, ColumnIoRole.ValueSource);
            HarvestSubqueries(sql, t, rhs, scope, ctx);
        }
    }

    /// <summary>
    /// A resolution that carries an unknown kind becomes an unknown whose raw text is
    /// "qualifier.name" or the bare name. Otherwise one access is recorded, carrying the line,
    /// member and dynamic and bulk flags from the context.
    /// </summary>
    private void AddResolved(SqlColumnRef c, ColumnIoScope scope, ColumnIoContext ctx, ColumnIoDirection dir, ColumnIoRole role)
    {
        var res = ResolveTable(c.Qualifier, c.Name, scope);
        if (res.Unknown is { } u) { AddUnknown(u, res.Owner, res.Table, ctx, (c.Qualifier == null ? string.Empty : c.Qualifier + ".") + c.Name); return; }
        Add(new ColumnAccess(res.Owner, res.Table, c.Name, dir, role, res.Confidence, res.Source, ctx.Line, ctx.Member, ctx.IsDynamic, ctx.IsBulk, c.Expression));
    }

    /// <summary>
    /// With a qualifier: a real table or alias in the scope resolves directly; a subquery alias is
    /// looked up among that subquery's traced outputs, else SubqueryOpaque; an unknown
    /// "owner.table" qualifier is split at its first dot, so "hr.emp" gives owner hr and table emp.
    /// Anything else is QualifierUnresolved.
    /// </summary>
    private Resolution ResolveTable(string qualifier, string column, ColumnIoScope scope)
    {
        if (!string.IsNullOrEmpty(qualifier))
        {
            var tr = scope.Find(qualifier);
            if (tr != null && !tr.IsSubquery) return new Resolution(tr.Owner, tr.Table, ColumnIoConfidence.Resolved, ColumnIoSource.Source);
            if (tr != null && tr.IsSubquery)
            {
                if (scope.TryFindSubqueryOutput(qualifier, column, out var origin)) return new Resolution(origin.Owner, origin.Table, ColumnIoConfidence.Resolved, ColumnIoSource.Source);
                return new Resolution(string.Empty, string.Empty, ColumnIoConfidence.Unknown, ColumnIoSource.Source, ColumnIoUnknownKind.SubqueryOpaque);
            }
            int dot = qualifier.IndexOf('.');
            if (dot > 0) return new Resolution(qualifier[..dot], qualifier[(dot + 1)..], ColumnIoConfidence.Resolved, ColumnIoSource.Source);
            return new Resolution(string.Empty, string.Empty, ColumnIoConfidence.Unknown, ColumnIoSource.Source, ColumnIoUnknownKind.QualifierUnresolved);
        }
        // Without a qualifier, a single nearest table wins. With several, the dictionary decides
        // only if exactly one table claims the column. Example: for FROM emp, dept, "dname" held
        // only by dept resolves to dept with Dictionary as its source.
        var near = scope.NearestTables();
        if (near.Count == 1) return new Resolution(near[0].Owner, near[0].Table, ColumnIoConfidence.Resolved, ColumnIoSource.Source);
        if (near.Count > 1 && _dict != null)
        {
            SqlTableRef? hit = null; int c = 0;
            foreach (var s in near)
            {
                // Comparing with true treats a null answer from the dictionary as not claiming the
                // column.
                if (_dict.Has(s.Owner, s.Table, column) == true) { c++; hit = s; }
            }
            if (c == 1 && hit != null) return new Resolution(hit.Owner, hit.Table, ColumnIoConfidence.Resolved, ColumnIoSource.Dictionary);
        }
        // TableUnknown carries no unknown kind, so AddResolved records an access with empty owner
        // and table instead of an unknown entry.
        return new Resolution(string.Empty, string.Empty, ColumnIoConfidence.TableUnknown, ColumnIoSource.Source);
    }

    /// <summary>
    /// Result of ResolveTable; a non-null Unknown tells AddResolved to record an unknown instead of
    /// an access.
    /// </summary>
    private readonly struct Resolution
    {
        public Resolution(string owner, string table, ColumnIoConfidence conf, ColumnIoSource src, ColumnIoUnknownKind? unknown = null)
        { Owner = owner; Table = table; Confidence = conf; Source = src; Unknown = unknown; }
        public string Owner { get; }
        public string Table { get; }
        public ColumnIoConfidence Confidence { get; }
        public ColumnIoSource Source { get; }
        public ColumnIoUnknownKind? Unknown { get; }
    }

    /// <summary>
    /// Turns a star into one dictionary-sourced access per column of each table it covers. A bare
    /// star covers every table the scope lists. A qualified star covers the table named by its
    /// qualifier, or yields SubqueryOpaque or QualifierUnresolved. A table with no dictionary
    /// columns yields a SelectStar unknown.
    /// </summary>
    private void ExpandStar(SqlStarRef star, ColumnIoScope scope, ColumnIoContext ctx, ColumnIoRole role, string raw)
    {
        var tables = new List<SqlTableRef>();
        if (star.Qualifier == null) tables.AddRange(scope.Tables);
        else
        {
            var tr = scope.Find(star.Qualifier);
            if (tr != null && !tr.IsSubquery) tables.Add(tr);
            else if (tr != null) { AddUnknown(ColumnIoUnknownKind.SubqueryOpaque, null, null, ctx, star.Qualifier + ".*"); return; }
            else { AddUnknown(ColumnIoUnknownKind.QualifierUnresolved, null, null, ctx, star.Qualifier + ".*"); return; }
        }
        if (tables.Count == 0) { AddUnknown(ColumnIoUnknownKind.SelectStar, null, null, ctx, raw); return; }
        foreach (var tr in tables)
        {
            var cols = _dict?.Columns(tr.Owner, tr.Table);
            if (cols == null || cols.Count == 0) { AddUnknown(ColumnIoUnknownKind.SelectStar, tr.Owner, tr.Table, ctx, raw); continue; }
            foreach (var col in cols) Add(new ColumnAccess(tr.Owner, tr.Table, col, ColumnIoDirection.In, role, ColumnIoConfidence.Resolved, ColumnIoSource.Dictionary, ctx.Line, ctx.Member, ctx.IsDynamic, ctx.IsBulk, null));
        }
    }

    private void Add(ColumnAccess a)
    {
        // The cap is checked before the duplicate test, so even a duplicate arriving once the list
        // is full sets CapReached.
        if (_acc.Count >= _maxAccesses) { CapReached = true; return; }
        if (_seenAcc.Add(a)) _acc.Add(a);
    }

    /// <summary>
    /// An empty owner is stored as null and the raw text is shortened before the duplicate check,
    /// so two unknowns that differ only past the cut count as the same.
    /// </summary>
    public void AddUnknown(ColumnIoUnknownKind kind, string? owner, string? table, ColumnIoContext ctx, string raw)
    {
        var u = new ColumnIoUnknown(kind, string.IsNullOrEmpty(owner) ? null : owner, table, ctx.Line, ctx.Member, Shorten(raw));
        if (!_unk.Contains(u)) _unk.Add(u);
    }

    /// <summary>
    /// Collapses runs of whitespace to single spaces and cuts the result at 160 characters.
    /// Example: a 200-character result keeps its first 160 characters plus "…", 161 in all.
    /// </summary>
    private static string Shorten(string s)
    {
        var t = string.Join(" ", (s ?? string.Empty).Split((char[])null!, System.StringSplitOptions.RemoveEmptyEntries));
        return t.Length <= 160 ? t : t[..160] + "…";
    }

    /// <summary>
    /// Returns the text from the first token's start to the last token's end, with the range
    /// clipped to the token list. It gives an empty string for an empty range or offsets that do
    /// not fit the text.
    /// </summary>
    private static string Slice(string sql, IReadOnlyList<RaToken> t, TokenRange r)
    {
        if (r.IsEmpty || r.Start >= t.Count) return string.Empty;
        int last = System.Math.Min(r.End, t.Count) - 1;
        if (last < r.Start) return string.Empty;
        int a = t[r.Start].Start, b = t[last].End;
        return a < 0 || b > sql.Length || b <= a ? string.Empty : sql[a..b];
    }

    /// <summary>
    /// Replaces ":name" and ":name.field" bind references with as many spaces as they had
    /// characters, leaving ":=" and a colon with no name after it untouched. Example: ":p_id"
    /// becomes five spaces; in ":rec." followed by a space, only ":rec" is masked and the dot
    /// stays.
    /// </summary>
    public static string MaskBinds(string sql)
    {
        if (sql.IndexOf(':') < 0) return sql;
        var sb = new System.Text.StringBuilder(sql.Length);
        for (int i = 0; i < sql.Length; i++)
        {
            // Copying the colon of ":=" lets the next pass copy the "=", so assignments survive
            // masking.
            if (sql[i] != ':' || (i + 1 < sql.Length && sql[i + 1] == '=')) { sb.Append(sql[i]); continue; }
            int j = i + 1;
            while (j < sql.Length && (char.IsLetterOrDigit(sql[j]) || sql[j] is '#' or '$' or '_')) j++;
            if (j == i + 1) { sb.Append(sql[i]); continue; }
            if (j < sql.Length && sql[j] == '.')
            {
                int k = j + 1;
                while (k < sql.Length && (char.IsLetterOrDigit(sql[k]) || sql[k] is '#' or '$' or '_')) k++;
                if (k > j + 1) j = k;
            }
            sb.Append(' ', j - i);
            // Setting i to j - 1 makes the loop's increment resume at the first character after
            // the masked name.
            i = j - 1;
        }
        return sb.ToString();
    }

    /// <summary>
    /// True only if the depth never drops below zero and ends at zero; ") (" fails at the first
    /// token.
    /// </summary>
    private static bool ParensBalanced(IReadOnlyList<RaToken> t)
    {
        int d = 0;
        foreach (var x in t)
        {
            if (x.IsSymbol("(")) d++;
            else if (x.IsSymbol(")")) { d--; if (d < 0) return false; }
        }
        return d == 0;
    }

    /// <summary>
    /// Index of the first word token in the range, or -1 when the range holds none.
    /// </summary>
    private static int FirstWordIndex(IReadOnlyList<RaToken> t, TokenRange r)
    {
        for (int i = r.Start; i < r.End && i < t.Count; i++)
            if (t[i].Kind == RaTokenKind.Word && !t[i].IsSymbol("(")) return i;
        return -1;
    }

    /// <summary>
    /// Prefers a top-level SELECT. Failing that, it returns the SELECT right after the first "(" at
    /// any depth, so "INSERT INTO t (SELECT ...)" still finds its source.
    /// </summary>
    private static int FindTopLevelSelect(IReadOnlyList<RaToken> t, TokenRange r)
    {
        int i = SqlClauseSlicer.FindTopLevelWord(t, r, new[] { "SELECT" });
        if (i >= 0) return i;
        for (int k = r.Start; k < r.End && k < t.Count; k++)
            if (t[k].IsSymbol("(") && k + 1 < r.End && t[k + 1].Is("SELECT")) return k + 1;
        return -1;
    }

    /// <summary>
    /// Unlike the slicer's search, this returns every top-level match, which DoMerge needs to split
    /// its WHEN branches. An unmatched ")" takes the depth below zero, and nothing after it
    /// matches.
    /// </summary>
    private static List<int> TopLevelWords(IReadOnlyList<RaToken> t, TokenRange r, string word)
    {
        var list = new List<int>(); int depth = 0;
        for (int i = r.Start; i < r.End && i < t.Count; i++)
        {
            if (t[i].IsSymbol("(")) depth++;
            else if (t[i].IsSymbol(")")) depth--;
            else if (depth == 0 && t[i].Is(word)) list.Add(i);
        }
        return list;
    }

    /// <summary>
    /// Splits at commas outside brackets and drops empty pieces. Example: "a , , b" gives [a] and
    /// [b], and a trailing comma adds nothing.
    /// </summary>
    public static List<TokenRange> SplitTopLevel(IReadOnlyList<RaToken> t, TokenRange r)
    {
        var list = new List<TokenRange>(); if (r.IsEmpty) return list;
        int depth = 0, start = r.Start;
        for (int i = r.Start; i < r.End && i < t.Count; i++)
        {
            if (t[i].IsSymbol("(")) depth++;
            else if (t[i].IsSymbol(")")) depth--;
            else if (depth == 0 && t[i].IsSymbol(",")) { if (i > start) list.Add(new TokenRange(start, i)); start = i + 1; }
        }
        if (start < r.End) list.Add(new TokenRange(start, r.End));
        return list;
    }

    /// <summary>
    /// Token count of the range, clipped to the list length and never negative.
    /// </summary>
    private static int CountTokens(IReadOnlyList<RaToken> t, TokenRange r) => System.Math.Max(0, System.Math.Min(r.End, t.Count) - r.Start);

    /// <summary>
    /// True when the range is a single word token whose upper-case text is in the skip set.
    /// DoInsert uses this to read "VALUES (rec)" as a record insert.
    /// </summary>
    private bool IsSingleRecordName(IReadOnlyList<RaToken> t, TokenRange r)
    {
        if (CountTokens(t, r) != 1) return false;
        var tok = t[r.Start];
        if (tok.Kind != RaTokenKind.Word) return false;
        return _skip.Contains(tok.Text.ToUpperInvariant());
    }
}

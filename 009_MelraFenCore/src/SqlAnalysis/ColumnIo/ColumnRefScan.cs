using MelraFen.Core.RelationalAlgebra;

namespace MelraFen.Core.SqlAnalysis.ColumnIo;

/// <summary>
/// Per-qualifier reference inside a column reference scan.
/// </summary>
public sealed record SqlColumnRef(string? Qualifier, string Name, string? Expression);

/// <summary>
/// Expanded <c>qualifier.*</c> reference. <see cref="Qualifier"/> null means unqualified
/// <c>SELECT *</c> — the caller must use the dictionary (or emit a <see cref="ColumnIoUnknown"/>).
/// </summary>
public sealed record SqlStarRef(string? Qualifier);

/// <summary>
/// Result of <see cref="ColumnRefExtractor.Scan"/> — every column reference and star expansion found in a token range.
/// </summary>
public sealed class ColumnRefScan
{
    public List<SqlColumnRef> Columns { get; } = new();
    public List<SqlStarRef> Stars { get; } = new();
}

/// <summary>
/// Per-column flow extractor. Walks a token range (a whole statement, a SELECT block, an INSERT column list, a
/// MERGE UPDATE SET, etc.) and emits one <see cref="SqlColumnRef"/> per column reference plus one
/// <see cref="SqlStarRef"/> per expanded <c>qualifier.*</c> or unqualified <c>*</c>.
///
/// <para><b>Contract.</b> Callers should assume:</para>
/// <list type="bullet">
///   <item><description><see cref="Scan"/> is side-effect free — no emitter writes, no dictionary reads, no buffer
///   mutation.</description></item>
///   <item><description>Tokens outside <c>r</c> are not visited.</description></item>
///   <item><description>Nested parenthesised SELECT subqueries are skipped wholesale — columns inside a nested SELECT
///   are attributed at the nested-SELECT visit, not at the outer scan.</description></item>
///   <item><description>Unqualified identifiers found in <see cref="NonColumnWords"/> (SQL keywords, pseudo-columns,
///   type names, control-flow words) are dropped silently; other identifiers are emitted as column references.</description></item>
/// </list>
///
/// <para><b>Consumer hints.</b> Arity of <see cref="SqlColumnRef"/> columns is
/// <c>[Qualifier; Name; Expression]</c>. <see cref="SqlStarRef"/> with <c>Qualifier == null</c> means
/// unqualified <c>SELECT *</c> — caller must expand using the dictionary or emit a <see cref="ColumnIoUnknown"/>.</para>
/// </summary>
public static class ColumnRefExtractor
{
    /// <summary>
    /// Walks <paramref name="r"/> over <paramref name="t"/> (the statement's token stream) and returns identifier-level column references + star expansions.
    /// See the class header for the rule set.
    /// </summary>
    public static ColumnRefScan Scan(IReadOnlyList<RaToken> t, TokenRange r, string sql, IReadOnlySet<string>? skipNames = null)
    {
        var res = new ColumnRefScan();
        // An empty range returns a scan with both lists empty.
        if (r.IsEmpty) return res;

        // One frame per open parenthesis. Function frames hold the character span of `name(...)`
        // in sql for ExpressionOf. Plain parentheses push a dummy frame so every ")" pops exactly
        // one.
        var stack = new Stack<(bool isFn, int fnStart, int fnEnd)>();
        int i = r.Start;
        // Caps the loop at about 20,001 iterations. Past that the scan stops and returns the
        // partial result without any signal.
        int guard = 0;

        // Both bounds are checked because r.End may exceed the token count.
        while (i < r.End && i < t.Count)
        {
            if (guard++ > 20_000) break;
            var tok = t[i];

            if (tok.IsSymbol("("))
            {
                // A "(" followed by SELECT or WITH is a subquery, skipped up to its matching ")".
                // No frame is pushed, so the skipped ")" leaves the stack balanced.
                if (i + 1 < r.End && i + 1 < t.Count && (t[i + 1].Is("SELECT") || t[i + 1].Is("WITH")))
                {
                    int close = SqlClauseSlicer.MatchParen(t, i, r.End);
                    // An unmatched subquery paren ends the scan, keeping whatever was found before
                    // it.
                    if (close < 0) break;
                    i = close + 1; // skip nested SELECT
                    continue;
                }
                stack.Push((false, -1, -1));
                i++;
                continue;
            }
            if (tok.IsSymbol(")"))
            {
                if (stack.Count > 0) stack.Pop();
                i++;
                continue;
            }
            if (tok.IsSymbol("*"))
            {
                // A "*" counts only as an all-column star; multiplication and `COUNT(*)` add
                // nothing.
                if (IsAllColumnStar(t, i, r)) res.Stars.Add(new SqlStarRef(null));
                i++;
                continue;
            }
            // Literals, operators and other symbols carry no column name.
            if (tok.Kind != RaTokenKind.Word && tok.Kind != RaTokenKind.QuotedName) { i++; continue; }

            // ───── identifier (possibly qualified) ─────
            var parts = new List<string> { SqlClauseSlicer.NameOf(tok) };
            int k = i + 1;
            bool isStar = false;
            // Collects a dotted chain, so `a.b.c` gives ["a","b","c"]. A "." that is the last
            // token in the range is not consumed.
            while (k + 1 < r.End && k + 1 < t.Count && t[k].IsSymbol("."))
            {
                if (t[k + 1].Kind == RaTokenKind.Word || t[k + 1].Kind == RaTokenKind.QuotedName)
                { parts.Add(SqlClauseSlicer.NameOf(t[k + 1])); k += 2; }
                else if (t[k + 1].IsSymbol("*"))
                {
                    isStar = true;
                    k += 2;
                    break;
                }
                else break;
            }
            if (isStar)
            {
                // The qualifier keeps every dotted part, so `s.t.*` gives "s.t".
                res.Stars.Add(new SqlStarRef(string.Join(".", parts)));
                i = k;
                continue;
            }
            // Bind marker `:NAME` — a host variable or bind parameter, NOT a column. Skip it so it does not
            // show up as a bogus column in the column I/O lists.
            if (parts[0].StartsWith(":", StringComparison.Ordinal)) { i = k; continue; }

            // A keyword call such as `EXISTS(` or `CAST(` is not a function frame. Leaving i on
            // the "(" lets the next pass skip a subquery or push a plain frame.
            if (k < r.End && k < t.Count && t[k].IsSymbol("(") && parts.Count == 1 && NonColumnWords.Contains(parts[0]))
            {
                // function / pseudo-column call; argument range covered later
                i = k; // continue scanning over the paren
                continue;
            }

            int openParen = k < r.End && k < t.Count && t[k].IsSymbol("(") ? k : -1;
            if (openParen >= 0)
            {
                int closeParen = SqlClauseSlicer.MatchParen(t, openParen, r.End);
                // `col(+)` → old-style outer-join marker, NOT a function call. Emit the column and skip the whole
                // `ident(+)` sequence without opening a function frame.
                if (openParen + 2 < r.End && openParen + 2 < t.Count && t[openParen + 1].IsSymbol("+") && t[openParen + 2].IsSymbol(")"))
                {
                    Emit(res, parts, ExpressionOf(stack, sql), skipNames);
                    i = openParen + 3;
                    continue;
                }
                if (closeParen < 0) break;
                // The frame spans from the name token's start to the close paren's end, as
                // character offsets into sql. i moves inside the arguments, so the function name
                // itself is never emitted.
                stack.Push((true, t[i].Start, t[closeParen].End));
                i = openParen + 1;
                continue;
            }

            // column reference — expression = enclosing function-call source text (trimmed to 200 chars for indexing)
            Emit(res, parts, ExpressionOf(stack, sql), skipNames);
            i = k;
        }

        return res;
    }

    private static void Emit(ColumnRefScan scan, List<string> parts, string? expression, IReadOnlySet<string>? skipNames)
    {
        // One part has no qualifier and two parts use the first. Three or more keep only the two
        // before the name, so `x.s.t.c` gives qualifier "s.t" and name "c".
        string? q = parts.Count switch { 1 => null, 2 => parts[0], _ => parts[^3] + "." + parts[^2] };
        string name = parts[^1];
        // Unqualified names: filter out pure SQL keywords / Oracle constants that leak out of expression-tail scans.
        // Qualified names (`p.START_DATE`) pass through for real columns.
        if (q is null && NonColumnWords.Contains(name)) return;
        // Caller-supplied skip: unqualified names are matched directly, qualified names by their leading qualifier.
        if (q is null && skipNames is not null && skipNames.Contains(name)) return;
        if (q is not null)
        {
            // A qualified name is skipped by its leading part only, so qualifier "s.t" is checked
            // as "s".
            var head = q.Split('.')[0];
            if (skipNames is not null && skipNames.Contains(head)) return;
        }
        scan.Columns.Add(new SqlColumnRef(q, name, expression));
    }

    /// <summary>Returns the nearest enclosing function-call source region (`name(inner)` text ≤ 200 chars) or null if none.</summary>
    private static string? ExpressionOf(Stack<(bool isFn, int fnStart, int fnEnd)> frames, string sql)
    {
        // Stack enumeration starts at the top, so the innermost function frame wins and
        // plain-paren frames are passed over. In `NVL(UPPER(x), y)`, x gets "UPPER(x)" and y gets
        // the NVL text.
        foreach (var (IsFn, StartPos, EndPos) in frames)
            if (IsFn)
            {
                // Offsets outside sql or a reversed span give null instead of throwing.
                if (StartPos < 0 || EndPos > sql.Length || EndPos <= StartPos) return null;
                var fn = sql[StartPos..EndPos].Trim();
                return fn.Length > 200 ? fn[..200] : fn;
            }
        return null;
    }

    private static bool IsAllColumnStar(IReadOnlyList<RaToken> t, int i, TokenRange r)
    {
        // A star at token 0 or at the range start counts. The "(" test runs first, so a range
        // starting just inside `COUNT(` still rejects it.
        if (i == 0) return true;
        var prev = t[i - 1];
        if (prev.IsSymbol("(")) return false;
        if (prev.Is("SELECT")) return true;
        if (prev.IsSymbol(",")) return true;
        if (i == r.Start) return true;
        return false;
    }

    /// <summary>
    /// Oracle reserved words and pseudo-columns that can appear in an expression-scan
    /// region but are NOT columns — SQL keywords, Oracle constants, DML verbs, data types and control-flow words.
    /// Any unqualified name found here is filtered out so it does not land in ColumnIo.
    /// </summary>
    public static readonly HashSet<string> NonColumnWords = new(StringComparer.OrdinalIgnoreCase)
    {
        // keywords
        "SELECT","FROM","WHERE","GROUP","BY","HAVING","ORDER","CONNECT","START","WITH","PRIOR",
        "UNION","MINUS","INTERSECT","EXCEPT","ALL","DISTINCT","UNIQUE","AS","INTO","BULK","COLLECT",
        "INSERT","UPDATE","DELETE","MERGE","VALUES","SET","RETURNING","USING","ON","JOIN","INNER","LEFT","RIGHT",
        "FULL","OUTER","CROSS","NATURAL","LATERAL","PARTITION","OVER","WITHIN","MATCHED","WHEN","THEN","ELSE","END",
        "CASE","EXISTS","AND","OR","NOT","IN","IS","NULL","BETWEEN","LIKE","ESCAPE","ASC","DESC","NULLS","FIRST","LAST",
        "ONLY","ROWS","ROW","FETCH","OFFSET","NEXT","PERCENT","TIES","SIBLINGS","FOR","OF","NOWAIT","WAIT","SKIP","LOCKED",
        "PIVOT","UNPIVOT","MODEL","SAMPLE","DUAL","DEFAULT","LOG","ERRORS","REJECT","LIMIT",
        // pseudo-columns / constants
        "SYSDATE","SYSTIMESTAMP","CURRENT_DATE","CURRENT_TIMESTAMP","LOCALTIMESTAMP","ROWNUM","ROWID","LEVEL","USER",
        "UID","SQLCODE","SQLERRM","TRUE","FALSE","NEXTVAL","CURRVAL","INTERVAL","DATE","TIMESTAMP",
        // data types and datetime words
        "NUMBER","VARCHAR2","VARCHAR","CHAR","CLOB","BLOB","NCHAR","NVARCHAR2","INTEGER","INT","FLOAT","DECIMAL","BINARY_FLOAT","BINARY_DOUBLE",
        "LONG","RAW","YEAR","MONTH","DAY","HOUR","MINUTE","SECOND","ZONE","TIME","TO","AT",
        // PL/SQL control-flow / declaration words
        "LOOP","BEGIN","IF","ELSIF","DECLARE","EXCEPTION","PROCEDURE","FUNCTION","PACKAGE","CURSOR","TYPE","RECORD","TABLE","INDEX",
        "REVERSE","FORALL","EXECUTE","IMMEDIATE"
    };
}

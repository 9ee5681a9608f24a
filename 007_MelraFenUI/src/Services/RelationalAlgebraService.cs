/*
 * Turns one SQL query string into a relational algebra expression, either in Unicode symbols with
 * nested arguments broken over lines, or as LaTeX. Convert and ConvertToLatex set the shared
 * _latexMode flag, which every symbol property and formatting helper reads, and then call
 * ConvertInternal. ConvertInternal strips comments, splits the query at top-level UNION, INTERSECT
 * or MINUS, and sends each SELECT to ParseSelect. ParseSelect first swaps parenthesized subqueries
 * for placeholders, so the clause regexes see only the outer query. It then wraps the parts from
 * the inside out: FROM and JOIN, then σ for WHERE, γ and σ for GROUP BY and HAVING, π for the
 * select list, and δ for DISTINCT.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelraFen.UI.Services;

/// <summary>
/// SQL 문자열 → 관계 대수 수식 (유니코드)
///
/// 대응 관계
///   SELECT  → π (프로젝션)        — 컬럼 선택
///   WHERE   → σ (셀렉션)          — 행 필터
///   JOIN    → ⨝ (조인)            — 테이블 결합
///   GROUP BY→ γ (그룹/집계)       — 그룹별 집계
///   DISTINCT→ δ (중복 제거)
///   SET OP  → ∪ / ∩ / −
///   CROSS   → ×
/// </summary>
public class RelationalAlgebraService
{
    // ── 기호 상수 ──
    private const string Sigma    = "σ";
    private const string Pi       = "π";
    private const string Bowtie   = "⨝";
    private const string LeftOut  = "⟕";
    private const string RightOut = "⟖";
    private const string FullOut  = "⟗";
    private const string CartProd = "×";
    private const string UnionSym = "∪";
    private const string InterSym = "∩";
    private const string DiffSym  = "−";
    private const string GammaSym = "γ";
    private const string DeltaSym = "δ";

    /// <summary>
    /// These are the LaTeX command forms of the operators above. The properties below choose them
    /// when _latexMode is set.
    /// </summary>
    private const string LatexSigma    = @"\sigma";
    private const string LatexPi       = @"\pi";
    private const string LatexBowtie   = @"\bowtie";
    private const string LatexLeftOut  = @"\ltimes";
    private const string LatexRightOut = @"\rtimes";
    private const string LatexFullOut  = @"\bowtie";
    private const string LatexCartProd = @"\times";
    private const string LatexUnion    = @"\cup";
    private const string LatexInter    = @"\cap";
    private const string LatexDiff     = @"\setminus";
    private const string LatexGamma    = @"\gamma";
    private const string LatexDelta    = @"\delta";

    // 표현 모드: 유니코드 또는 LaTeX
    private bool _latexMode;

    /// <summary>
    /// Each short property returns the Unicode or the LaTeX form of one operator, depending on
    /// _latexMode, so the builders below work the same way in both modes.
    /// </summary>
    private string S    => _latexMode ? LatexSigma    : Sigma;
    private string P    => _latexMode ? LatexPi       : Pi;
    private string BW   => _latexMode ? LatexBowtie   : Bowtie;
    private string LO   => _latexMode ? LatexLeftOut  : LeftOut;
    private string RO   => _latexMode ? LatexRightOut : RightOut;
    private string FO   => _latexMode ? LatexFullOut  : FullOut;
    private string CP   => _latexMode ? LatexCartProd : CartProd;
    private string UN   => _latexMode ? LatexUnion    : UnionSym;
    private string IN   => _latexMode ? LatexInter    : InterSym;
    private string DF   => _latexMode ? LatexDiff     : DiffSym;
    private string GM   => _latexMode ? LatexGamma    : GammaSym;
    private string DT   => _latexMode ? LatexDelta    : DeltaSym;

    /// <summary>기호 범례 문자열</summary>
    public static string Legend =>
        $"{Sigma} 선택(WHERE)  │  {Pi} 투영(SELECT)  │  {Bowtie} 이너조인  │  " +
        $"{LeftOut} 왼쪽외부조인  │  {RightOut} 오른쪽외부조인  │  {FullOut} 전체외부조인  │  " +
        $"{GammaSym} 집계(GROUP BY)  │  {DeltaSym} 중복제거(DISTINCT)  │  " +
        $"{UnionSym} UNION  │  {InterSym} INTERSECT  │  {DiffSym} MINUS  │  {CartProd} 교차곱";

    public string Convert(string sql)
    {
        // Unicode mode is forced before converting. The lock covers only this write, not the
        // conversion that follows.
        lock (this) { _latexMode = false; }
        var plain = ConvertInternal(sql);
        // Informational and failure messages begin with ℹ or ⚠, and they are returned without
        // reformatting.
        if (plain.StartsWith('⚠') || plain.StartsWith('ℹ')) return plain;
        return PrettifyExpression(plain);
    }

    /// <summary>수식이 길어지면 인수 경계(}/γ/δ 기호)마다 줄을 바꾸고 들여써서 가독성을 높인다.</summary>
    private static string PrettifyExpression(string expr)
    {
        // Expressions shorter than 40 characters stay on one line unchanged.
        if (expr.Length < 40) return expr;

        var sb = new System.Text.StringBuilder();
        // 스택으로 관계 인수 여부 추적 (중첩 괄호 대응)
        var argIsRel = new System.Collections.Generic.Stack<bool>();
        int depth = 0;

        for (int i = 0; i < expr.Length; i++)
        {
            char c = expr[i];
            if (c == '(')
            {
                // A '(' right after a closing subscript brace, or right after δ or γ, opens a
                // relation argument, as in π_{a}(emp). A '(' inside a condition such as COUNT(x)
                // does not, so it stays inline.
                bool isRelArg = i > 0 && (expr[i - 1] == '}' || "δγ".Contains(expr[i - 1]));
                // A flag is pushed for every '(' so that the matching ')' knows whether to
                // outdent.
                argIsRel.Push(isRelArg);
                if (isRelArg)
                {
                    depth++;
                    sb.Append('(');
                    // Each relation argument starts on a new line, indented two spaces per nesting
                    // level.
                    sb.Append('\n').Append(new string(' ', depth * 2));
                }
                else
                {
                    sb.Append('(');
                }
            }
            else if (c == ')')
            {
                // An unmatched ')' finds the stack empty and is treated as an ordinary
                // parenthesis.
                bool wasRel = argIsRel.Count > 0 && argIsRel.Pop();
                if (wasRel)
                {
                    // Depth is clamped at zero, so indentation never goes negative.
                    depth = Math.Max(0, depth - 1);
                    sb.Append('\n').Append(new string(' ', depth * 2));
                }
                sb.Append(')');
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>LaTeX 출력</summary>
    public string ConvertToLatex(string sql)
    {
        // LaTeX mode is on only for this call, and finally restores Unicode mode even on an
        // exception. The LaTeX result is never passed through PrettifyExpression.
        lock (this) { _latexMode = true; }
        try { return ConvertInternal(sql); }
        finally { lock (this) { _latexMode = false; } }
    }

    private string ConvertInternal(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return "";
        try
        {
            // Comments are removed first and whitespace collapses to single spaces, so later
            // regexes can count on one space between words. All trailing semicolons are dropped:
            // "SELECT 1 FROM t;;" becomes "SELECT 1 FROM t".
            sql = StripComments(sql).Trim().TrimEnd(';').Trim();
            if (string.IsNullOrWhiteSpace(sql)) return "";

            // UNION / INTERSECT / MINUS (괄호 밖 최상위만)
            var parts = TryParseSetOperation(sql);
            // Set operations are checked before the SELECT test, because such a query may begin
            // with a parenthesis instead of SELECT.
            if (parts != null) return parts;

            // Statements that do not start with SELECT, such as INSERT or CREATE, get an
            // informational message instead of an expression.
            if (!Regex.IsMatch(sql, @"^\s*SELECT\b", RegexOptions.IgnoreCase))
                return _latexMode ? @"\text{SELECT 문만 변환 가능해요}" : "ℹ  SELECT 문만 관계 대수로 변환할 수 있어요 (DML / DDL 은 표현하지 않아요)";

            return ParseSelect(sql);
        }
        catch
        {
            // Any exception thrown while parsing becomes a failure message instead of propagating.
            return _latexMode ? @"\text{변환 실패 — 지원하지 않는 형식이에요}" : "⚠  변환 실패 — SQL 이 너무 복잡하거나 아직 지원하지 않는 형식이에요";
        }
    }

    private static string StripComments(string sql)
    {
        // Line comments run to the end of the line. Block comments match lazily, so two separate
        // blocks are removed one by one rather than together with the text between them. Each
        // comment is replaced by a space so the words on either side stay apart.
        sql = Regex.Replace(sql, @"--[^\r\n]*", " ");
        sql = Regex.Replace(sql, @"/\*.*?\*/", " ", RegexOptions.Singleline);
        return Regex.Replace(sql, @"\s+", " ");
    }

    // ── 집합 연산 ──
    private string? TryParseSetOperation(string sql)
    {
        // The lists interleave: operator k sits between segment k and segment k+1.
        var segments = new List<string>();
        var opNames  = new List<string>();

        var opRx = new Regex(@"\b(UNION\s+ALL|UNION|INTERSECT|MINUS)\b", RegexOptions.IgnoreCase);

        int depth = 0;
        int lastStart = 0;
        for (int i = 0; i < sql.Length; i++)
        {
            // Only operators at parenthesis depth zero split the query. One inside a subquery
            // stays within its segment.
            if (sql[i] == '(') { depth++; continue; }
            if (sql[i] == ')') { depth--; continue; }
            if (depth > 0) continue;

            // The match must start exactly at i. UNION ALL is listed before UNION so the longer
            // form wins, and the closing \b stops a word such as UNIONS from matching.
            var m = opRx.Match(sql, i);
            if (m.Success && m.Index == i)
            {
                segments.Add(sql[lastStart..i].Trim());
                // Inner whitespace is collapsed and the case is raised, so "union   all" becomes
                // "UNION ALL" for the switch below.
                opNames.Add(Regex.Replace(m.Value.Trim(), @"\s+", " ").ToUpper());
                i = m.Index + m.Length - 1;
                lastStart = i + 1;
            }
        }

        // Null tells ConvertInternal to treat the query as a single SELECT.
        if (segments.Count == 0) return null;

        // The text after the last operator is the final segment, so n operators give n+1 segments.
        segments.Add(sql[lastStart..].Trim());

        var sb = new System.Text.StringBuilder();
        for (int k = 0; k < segments.Count; k++)
        {
            if (k > 0)
            {
                // For "SELECT a FROM t UNION ALL SELECT a FROM u", the Unicode result is π_{a}(t),
                // then a line holding ∪ₐₗₗ, then π_{a}(u). In LaTeX, each operator is framed by \\
                // line breaks.
                string op = opNames[k - 1] switch
                {
                    "UNION ALL" => _latexMode ? @"\\" + "\n  " + UN + @"_{\text{all}}  " + @"\\"  + "\n" : "\n  " + UN + "ₐₗₗ  " + "\n",
                    "UNION"     => _latexMode ? @"\\" + "\n  " + UN + @"  " + @"\\"  + "\n" : "\n  " + UN  + "  " + "\n",
                    "INTERSECT" => _latexMode ? @"\\" + "\n  " + IN + @"  " + @"\\"  + "\n" : "\n  " + IN  + "  " + "\n",
                    "MINUS"     => _latexMode ? @"\\" + "\n  " + DF + @"  " + @"\\"  + "\n" : "\n  " + DF  + "  " + "\n",
                    _           => "\n  " + opNames[k - 1] + "  " + "\n",
                };
                sb.Append(op);
            }
            var seg = segments[k];
            // A segment that does not begin with SELECT, such as a parenthesized query, is copied
            // through as plain text.
            sb.Append(
                Regex.IsMatch(seg, @"^\s*SELECT\b", RegexOptions.IgnoreCase)
                    ? ParseSelect(seg)
                    : seg.Trim()
            );
        }
        return sb.ToString();
    }

    // ── SELECT 파싱 ──
    private string ParseSelect(string sql)
    {
        // Subqueries are replaced first, so the clause regexes below never stop at a WHERE or FROM
        // that belongs to an inner query.
        var (replacedSql, subMap) = ReplaceSubqueries(sql);
        sql = replacedSql;

        // Puts each placeholder back into an already shortened string. SELECT subqueries are
        // converted recursively in the current mode, and other groups are restored as text in
        // parentheses. In LaTeX mode the key has been escaped inside a \text{...} group, so the
        // escaped form is searched for. The inserted expression closes that group with } and
        // reopens it with \text{ afterwards.
        string ReplaceSubs(string s) =>
            subMap.Aggregate(s, (cur, kv) => cur.Replace(_latexMode ? EscapeLatex(kv.Key) : kv.Key,
                Regex.IsMatch(kv.Value, @"^\s*SELECT\b", RegexOptions.IgnoreCase)
                    ? (_latexMode ? "}(" + ParseSelect(kv.Value) + @")\text{" : "(" + ParseSelect(kv.Value) + ")")
                    : "(" + (_latexMode ? EscapeLatex(kv.Value) : kv.Value) + ")"));

        bool distinct = HasDistinct(sql);
        string selectCols = ExtractSelectCols(sql);
        string fromText   = ExtractFrom(sql, out string joinText);
        // Each clause runs from its keyword to the earliest following stop word. ORDER BY serves
        // only as a stop word and never becomes an operator.
        string whereText  = ExtractClause(sql, "WHERE",    new[] { "GROUP BY", "HAVING", "ORDER BY", "CONNECT BY" });
        string groupText  = ExtractClause(sql, "GROUP BY", new[] { "HAVING", "ORDER BY" });
        string havingText = ExtractClause(sql, "HAVING",   new[] { "ORDER BY" });

        // The FROM/JOIN tree is the innermost relation. Each step below wraps the previous expr,
        // so the outermost operator is the one applied last.
        string expr = BuildFromExpression(fromText, joinText);

        if (!string.IsNullOrEmpty(whereText))
        {
            string filterStr = ReplaceSubs(Shorten(whereText, latex: _latexMode));
            expr = $"{S}_{{{filterStr}}}({expr})";
        }
        if (!string.IsNullOrEmpty(groupText))
        {
            // Aggregates found in the select list are added to the γ subscript after a semicolon.
            // For example, "SELECT dept, COUNT(*) c FROM emp WHERE sal>0 GROUP BY dept" gives
            // π_{dept, COUNT(*) c}(γ_{dept; COUNT(*) c}(σ_{sal>0}(emp))).
            string hardAgg = FindAggFunctions(selectCols);
            string groupKey = string.IsNullOrEmpty(hardAgg) ? groupText : groupText + "; " + hardAgg;
            expr = $"{GM}_{{{Shorten(groupKey, latex: _latexMode)}}}({expr})";
            // HAVING is applied only when GROUP BY exists, as a σ over the grouped result.
            if (!string.IsNullOrEmpty(havingText))
                expr = $"{S}_{{{ReplaceSubs(Shorten(havingText, latex: _latexMode))}}}({expr})";
        }

        string projList = ReplaceSubs(Shorten(NormCols(selectCols), latex: _latexMode));
        expr = $"{P}_{{{projList}}}({expr})";

        // δ wraps the whole projection, so duplicates are removed after π.
        if (distinct)
            expr = DT + "(" + expr + ")";

        return expr;
    }

    // ── 서브쿼리 치환 ──
    private static (string sql, Dictionary<string, string> subs) ReplaceSubqueries(string sql)
    {
        // The scan restarts after every replacement, because splicing in a key shifts every later
        // index. The loop ends after a full pass that replaces nothing.
        var subs = new Dictionary<string, string>();
        int counter = 0;
        bool changed;
        do
        {
            changed = false;
            int depth = 0;
            int start = -1;
            for (int i = 0; i < sql.Length; i++)
            {
                // Only depth-1 groups are candidates. A subquery nested inside another stays
                // within the outer text and is handled when that text is parsed recursively.
                if (sql[i] == '(') { depth++; if (depth == 1) start = i; }
                else if (sql[i] == ')')
                {
                    if (--depth == 0 && start >= 0)
                    {
                        string inner = sql[(start + 1)..i].Trim();
                        if (Regex.IsMatch(inner, @"\bSELECT\b", RegexOptions.IgnoreCase))
                        {
                            // The counter gives each placeholder its own key, __SQ0__, __SQ1__ and
                            // so on, in the order found.
                            string key = $"__SQ{counter++}__";
                            subs[key] = inner;
                            sql = sql[..start] + key + sql[(i + 1)..];
                            changed = true;
                            break;
                        }
                        // A top-level group without SELECT, such as a function's argument list, is
                        // left in place and the scan goes on.
                        start = -1;
                    }
                }
            }
        } while (changed);

        return (sql, subs);
    }

    /// <summary>
    /// Only a DISTINCT directly after SELECT counts, so COUNT(DISTINCT x) does not add δ.
    /// </summary>
    private static bool HasDistinct(string sql)
        => Regex.IsMatch(sql, @"\bSELECT\s+DISTINCT\b", RegexOptions.IgnoreCase);

    private static string ExtractSelectCols(string sql)
    {
        // Matching on the masked copy lets the lazy group stop at the first FROM outside
        // parentheses. Masking keeps the string length, so the group's index and length cut the
        // real text out of the original. Without a FROM, the select list defaults to "*".
        var m = Regex.Match(MaskParens(sql), @"\bSELECT\s+(?:DISTINCT\s+)?(.*?)\s+\bFROM\b",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return m.Success ? sql.Substring(m.Groups[1].Index, m.Groups[1].Length).Trim() : "*";
    }

    /// <summary>
    /// Blanks out every character inside parentheses while keeping the parentheses and the string
    /// length. In "SELECT f(a FROM b) FROM t", the inner "a FROM b" turns into eight spaces.
    /// </summary>
    private static string MaskParens(string sql)
    {
        var chars = sql.ToCharArray();
        int depth = 0;
        for (int i = 0; i < chars.Length; i++)
        {
            if (chars[i] == '(') depth++;
            else if (chars[i] == ')') { if (depth > 0) depth--; }
            else if (depth > 0) chars[i] = ' ';
        }
        return new string(chars);
    }

    private static string ExtractFrom(string sql, out string joinText)
    {
        joinText = "";
        // The FROM list ends at the first top-level WHERE, GROUP BY, HAVING, ORDER BY, CONNECT BY
        // or START WITH, or at the end of the query. "?" is returned when there is no FROM.
        var m = Regex.Match(MaskParens(sql),
            @"\bFROM\s+(.*?)(?:\b(?:WHERE|GROUP\s+BY|HAVING|ORDER\s+BY|CONNECT\s+BY|START\s+WITH)\b|$)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!m.Success) return "?";

        string fromPart = sql.Substring(m.Groups[1].Index, m.Groups[1].Length).Trim();

        var joinRx = new Regex(
            @"\b(?:INNER\s+JOIN|LEFT\s+(?:OUTER\s+)?JOIN|RIGHT\s+(?:OUTER\s+)?JOIN|FULL\s+(?:OUTER\s+)?JOIN|CROSS\s+JOIN|NATURAL\s+JOIN|JOIN)\b",
            RegexOptions.IgnoreCase);
        // Everything from the first JOIN keyword on goes to joinText, and only the comma-separated
        // part before it is returned. For example, "a, b JOIN c ON x" yields "a, b" and "JOIN c ON
        // x".
        var jm = joinRx.Match(fromPart);
        if (jm.Success)
        {
            joinText = fromPart[jm.Index..].Trim();
            fromPart = fromPart[..jm.Index].Trim();
        }

        // A trailing comma left just before a JOIN is dropped.
        return fromPart.TrimEnd(',').Trim();
    }

    // ── 클로즈 추출 ──
    private static string ExtractClause(string sql, string keyword, string[] stopWords)
    {
        // The first occurrence of the keyword anywhere in the query is used. A missing keyword
        // gives an empty string, which ParseSelect reads as no clause.
        var kwRx = new Regex(@"\b" + Regex.Escape(keyword) + @"\b", RegexOptions.IgnoreCase);
        var m = kwRx.Match(sql);
        if (!m.Success) return "";

        string rest = sql[(m.Index + m.Length)..].TrimStart();
        int cutAt = rest.Length;

        foreach (var sw in stopWords)
        {
            var swRx = new Regex(@"\b" + Regex.Escape(sw) + @"\b", RegexOptions.IgnoreCase);
            var sm = swRx.Match(rest);
            // The earliest stop word wins, whatever its place in the list.
            if (sm.Success && sm.Index < cutAt)
                cutAt = sm.Index;
        }

        return rest[..cutAt].Trim();
    }

    // ── JOIN 표현 구성 ──
    private string BuildFromExpression(string fromText, string joinText)
    {
        // Comma-separated tables become a Cartesian product: "emp e, dept d" gives emp(e) ×
        // dept(d).
        var tables = SplitTables(fromText);
        string baseExpr = tables.Count == 1
            ? FormatTable(tables[0], _latexMode)
            : string.Join($" {CP} ", tables.Select(t => FormatTable(t, _latexMode)));

        if (string.IsNullOrEmpty(joinText)) return baseExpr;

        // Each match captures the join keyword, a table with an optional alias that is not itself
        // a keyword, and the ON or USING text up to the next join keyword or the end.
        var rejoinRx = new Regex(
            @"\b(INNER\s+JOIN|LEFT\s+(?:OUTER\s+)?JOIN|RIGHT\s+(?:OUTER\s+)?JOIN|FULL\s+(?:OUTER\s+)?JOIN|CROSS\s+JOIN|NATURAL\s+JOIN|JOIN)\s+(\S+(?:\s+(?:AS\s+)?(?!(?:ON|USING|INNER|LEFT|RIGHT|FULL|CROSS|NATURAL|JOIN)\b)\w+)?)(?:\s+(?:ON|USING)\s+(.*?))?(?=\s*\b(?:INNER\s+JOIN|LEFT\s+(?:OUTER\s+)?JOIN|RIGHT\s+(?:OUTER\s+)?JOIN|FULL\s+(?:OUTER\s+)?JOIN|CROSS\s+JOIN|NATURAL\s+JOIN|JOIN)\b|\s*$)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // Joins fold to the left. "a JOIN b ON a.id=b.id LEFT JOIN c ON b.k=c.k" gives ((a
        // ⨝_{a.id=b.id} b) ⟕_{b.k=c.k} c).
        foreach (Match m in rejoinRx.Matches(joinText))
        {
            string joinType = Regex.Replace(m.Groups[1].Value.Trim(), @"\s+", " ").ToUpper();
            string table    = FormatTable(m.Groups[2].Value.Trim(), _latexMode);
            string onCond   = Shorten(m.Groups[3].Value.Trim(), latex: _latexMode);

            // INNER, NATURAL and plain JOIN all fall through to the default bowtie.
            string sym = joinType switch
            {
                var t when t.StartsWith("LEFT")  => LO,
                var t when t.StartsWith("RIGHT") => RO,
                var t when t.StartsWith("FULL")  => FO,
                var t when t.StartsWith("CROSS") => CP,
                _                                => BW,
            };
            // CROSS JOIN, and any join without ON or USING, gets no subscript.
            baseExpr = m.Groups[3].Length == 0 || joinType.StartsWith("CROSS")
                ? $"({baseExpr} {sym} {table})"
                : $"({baseExpr} {sym}_{{{onCond}}} {table})";
        }

        return baseExpr;
    }

    // ── 테이블 나열 분리 ──
    private static List<string> SplitTables(string text)
    {
        var list = new List<string>();
        int depth = 0, start = 0;
        // Running one index past the end with a sentinel comma flushes the last item.
        for (int i = 0; i <= text.Length; i++)
        {
            char c = i < text.Length ? text[i] : ',';
            if (c == '(') { depth++; continue; }
            if (c == ')') { depth--; continue; }
            // Commas inside parentheses are not separators, and empty items are skipped.
            if (c == ',' && depth == 0)
            {
                string t = text[start..i].Trim();
                if (t.Length > 0) list.Add(t);
                start = i + 1;
            }
        }
        // If nothing was collected, the trimmed input is returned as the only element, so the
        // caller always gets at least one entry.
        return list.Count > 0 ? list : new List<string> { text.Trim() };
    }

    // ── 테이블 이름 포맷 ──
    private static string FormatTable(string tableExpr, bool latex = false)
    {
        // AS is removed, then the first token is taken as the table and the last as the alias.
        // "employees AS e" prints as employees(e), or \text{employees}_{\text{e}} in LaTeX.
        tableExpr = Regex.Replace(tableExpr, @"\bAS\b", " ", RegexOptions.IgnoreCase).Trim();
        var parts = Regex.Split(tableExpr.Trim(), @"\s+");
        if (latex)
        {
            var nameEsc = EscapeLatex(parts[0]);
            return parts.Length < 2
                ? $@"\text{{{nameEsc}}}"
                : $@"\text{{{nameEsc}}}_{{\text{{{EscapeLatex(parts[^1])}}}}}";
        }
        return parts.Length < 2 ? parts[0] : parts[0] + "(" + parts[^1] + ")";
    }

    /// <summary>LaTeX 텍스트 이스케이프</summary>
    private static string EscapeLatex(string s)
    {
        // Backslashes are replaced first, so the backslashes that later replacements add are not
        // escaped again.
        s = s.Replace(@"\", @"\backslash ");
        s = s.Replace(@"_", @"\_");
        s = s.Replace(@"^", @"\^{}");
        s = s.Replace(@"&", @"\&");
        s = s.Replace(@"%", @"\%");
        s = s.Replace(@"#", @"\#");
        s = s.Replace(@"$", @"\$");
        return s;
    }

    // ── 집계 함수 추출 ──
    private static string FindAggFunctions(string selectCols)
    {
        // The argument list matches up to the first ')', and any alias that follows, with or
        // without AS, is kept with the call.
        var rx = new Regex(
            @"\b(COUNT|SUM|AVG|MAX|MIN|LISTAGG|STDDEV|VARIANCE|MEDIAN)\s*\([^)]*\)(?:\s+(?:AS\s+)?\w+)?",
            RegexOptions.IgnoreCase);
        var matches = rx.Matches(selectCols);
        return matches.Count > 0
            ? string.Join(", ", matches.Cast<Match>().Select(m => m.Value.Trim()))
            : "";
    }

    private static string NormCols(string cols)
        => Regex.Replace(cols, @"\s+", " ").Trim();

    private static string Shorten(string s, int max = 90, bool latex = false)
    {
        s = Regex.Replace(s, @"\s+", " ").Trim();
        // The result is at most max characters long: a 100-character string with max 90 keeps 87
        // characters plus "...". The length is measured before LaTeX escaping, which can make the
        // text longer.
        if (s.Length > max) s = s[..(max - 3)] + "...";
        return latex ? @"\text{" + EscapeLatex(s) + "}" : s;
    }
}

/*
 * Walks PL/SQL member units in order and sends every statement that can carry SQL to a per-unit
 * StatementColumnIo, which appends to three lists shared by all units: accesses, unknowns and
 * table touches. A first pass gathers names declared in BODY units, and every unit starts from
 * that set plus its own locals. Cursor declarations are remembered by name across units so that a
 * later FOR loop over the cursor can be resolved. Once the access cap trips, the rest of the
 * statements are only counted and summed into one TooLarge entry. A dictionary failure is put at
 * the front of the unknowns.
 */
using System.Text.RegularExpressions;

using MelraFen.Core.Optimization.PlSql;

namespace MelraFen.Core.SqlAnalysis.ColumnIo;

/// <summary>
/// Procedure / Function / Package 단위의 정적 컬럼 I/O 분석기.
///
/// SELECT문의 컬럼 IO 분석을 PL/SQL 멤버 단위로 확장한다. 문장 집합을 순회하면서
/// SQL 문장은 문장 단위로 분석하고 PL/SQL 고유 구문(FORALL/CURSOR/EXECUTE IMMEDIATE)을 부가 탐지한다.
///
/// 구성:
///   1. 제어 구조(IF/LOOP/CASE)는 <see cref="PlSqlStatementReader"/>가 평탄화한다 —
///      본체에 들어 있는 모든 문장이 나열된다.
///   2. SELECT·DML·FORALL 문장은 <see cref="StatementColumnIo"/>로 문장 단위 분석한다.
///   3. EXECUTE IMMEDIATE는 리터럴 SQL만 분석하고, 리터럴이 아니면 동적 SQL Unknown으로 남긴다.
///   4. 커서는 선언 SQL을 이름으로 기록해 FOR 루프에서 연결한다.
///
/// 보수성: 불확실한 대상은 Unknown으로 남긴다. 사전 조회 실패 사유는 결과에 함께 남긴다.
/// </summary>
public sealed class ColumnIoAnalyzer
{
    /// <summary>기본 테이블 단위 접근 상한. 넘으면 TooLarge로 마감한다.</summary>
    public const int DefaultMaxAccesses = 5000;

    /// <summary>
    /// Handed unchanged to each StatementColumnIo; this class does not check its range.
    /// </summary>
    private readonly int _maxAccesses;

    public ColumnIoAnalyzer(int maxAccesses = DefaultMaxAccesses)
    {
        _maxAccesses = maxAccesses;
    }

    /// <summary>원본 소스를 단위로 나눠 분석(편의 진입점).</summary>
    public ColumnIoResult Analyze(string source, string objectName = "MAIN", ColumnIoDictionary? dict = null)
    {
        // A blank object name falls back to "MAIN"; any other name is uppercased before the units
        // are split.
        var units = PlSqlSourceSplitter.Split(PlSqlStatementReader.Read(source),
            string.IsNullOrWhiteSpace(objectName) ? "MAIN" : objectName.ToUpperInvariant());
        return Analyze(units, dict);
    }

    /// <summary>멤버 단위 목록을 분석한다.</summary>
    public ColumnIoResult Analyze(IReadOnlyList<PlSqlMemberUnit> units, ColumnIoDictionary? dict = null)
    {
        // These three lists go to every StatementColumnIo created below, so entries build up
        // across units in statement order.
        var accesses = new List<ColumnAccess>();
        var unknowns = new List<ColumnIoUnknown>();
        var tables = new List<ColumnIoTableTouch>();
        // seen counts statements judged to carry SQL; parsed counts those for which AnalyzeSql
        // returned true.
        var seen = 0;
        var parsed = 0;

        // This early return carries only the dictionary failure text, with no
        // DictionaryUnavailable unknown, since there is no unit name to attach it to.
        if (units is null || units.Count == 0)
            return new ColumnIoResult { DictionaryFailure = dict?.Failure };

        // 멤버 머리(CREATE PROCEDURE p (…) 매개변수/선언부)의 한정 없는 이름은 로컬로 본다.
        var allLocals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names declared in any BODY unit are treated as local in every unit, including units that
        // come before the body.
        foreach (var unit in units)
            if (string.Equals(unit.Kind, "BODY", StringComparison.OrdinalIgnoreCase))
                CollectLocalNames(unit, allLocals);

        // Kept for the whole run and keyed case-insensitively. A cursor declared in an earlier
        // unit resolves in a later one, a cursor declared further down is not yet known, and a
        // redeclared name overwrites the stored SQL.
        var cursorSql = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var capped = false;
        var skippedAfterCap = 0;

        foreach (var unit in units)
        {
            // A fresh copy for each unit keeps this unit's own locals out of the other units.
            var localNames = new HashSet<string>(allLocals, StringComparer.OrdinalIgnoreCase);
            CollectLocalNames(unit, localNames);
            var io = new StatementColumnIo(accesses, unknowns, tables, dict, localNames, _maxAccesses);

            for (var i = 0; i < unit.Statements.Count; i++)
            {
                var s = unit.Statements[i];
                // After the cap every remaining statement, in this unit and all later ones, is
                // counted and skipped.
                if (capped)
                {
                    skippedAfterCap++;
                    continue;
                }

                var ctx = new ColumnIoContext(unit.Name, s.Line, isDynamic: false, isBulk: false);
                var hasSql = false;
                var parseOk = false;

                // Checked before the kind switch so that any WITH … SELECT text is analyzed
                // whatever Kind it was given. It handles its own counting and cap check, then
                // skips the shared code at the end of the loop.
                if (LooksLikeCte(s.Text))
                {
                    seen++;
                    if (io.AnalyzeSql(s.Text, ctx))
                        parsed++;
                    else if (io.CapReached && !capped)
                    {
                        capped = true;
                        io.AddUnknown(ColumnIoUnknownKind.TooLarge, null, null, ctx, $"limit {_maxAccesses}");
                    }
                    continue;
                }
                // Kinds not listed here set neither flag and do not count toward seen or parsed.
                switch (s.Kind)
                {
                    // 본질 SELECT: 기존 분석기를 문장 단위로 재사용한다.
                    case PlSqlStatementKind.Select:
                    case PlSqlStatementKind.SelectInto:
                    case PlSqlStatementKind.SelectBulkCollect:
                    case PlSqlStatementKind.Insert:
                    case PlSqlStatementKind.Update:
                    case PlSqlStatementKind.Delete:
                    case PlSqlStatementKind.Merge:
                    case PlSqlStatementKind.Forall:
                        // The whole statement text goes to AnalyzeSql, FORALL header included.
                        hasSql = true;
                        parseOk = io.AnalyzeSql(s.Text, ctx);
                        break;

                    case PlSqlStatementKind.Declaration:
                        {
                            // Group 1 is the cursor name and group 2 is the SQL after IS, with any
                            // parameter list skipped. Example: "CURSOR c(p NUMBER) IS SELECT a
                            // FROM t;" stores "c" → "SELECT a FROM t".
                            var m = RxCursorDecl.Match(s.Text);
                            if (m.Success)
                            {
                                var body = m.Groups[2].Value.TrimEnd(' ', ';');
                                cursorSql[m.Groups[1].Value] = body;
                                hasSql = true;
                                parseOk = io.AnalyzeSql(body, ctx);
                            }
                            break;
                        }

                    case PlSqlStatementKind.ForCursorLoop:
                        {
                            var m = RxForCursor.Match(s.Text);
                            if (m.Success)
                            {
                                // Group 2 is the text between IN and LOOP. An inline "(SELECT …)"
                                // is analyzed with its outer parentheses removed. For a name, any
                                // argument list is cut at '('.
                                var cursor = m.Groups[2].Value.Trim();
                                if (cursor.StartsWith("(", StringComparison.Ordinal))
                                {
                                    hasSql = true;
                                    parseOk = io.AnalyzeSql(StripOuterParens(cursor), ctx);
                                }
                                else
                                {
                                    var name = cursor.Split('(')[0].Trim();
                                    // A known cursor adds nothing here because its SQL was
                                    // analyzed at its declaration, so the loop is not counted as
                                    // seen. An unknown name counts as seen but not parsed.
                                    if (!cursorSql.ContainsKey(name))
                                    {
                                        hasSql = true;
                                        io.AddUnknown(ColumnIoUnknownKind.CursorNotResolved, null, null, ctx,
                                            s.Raw);
                                    }
                                }
                            }
                            break;
                        }

                    case PlSqlStatementKind.OpenCursor:
                        {
                            // SELECT must have whitespace on both sides. Slicing from idx+1
                            // starts at SELECT: "OPEN c FOR SELECT a FROM t" gives "SELECT a FROM
                            // t".
                            var sel = Regex.Match(s.Text, @"\sSELECT\s", RegexOptions.IgnoreCase);
                            var idx = sel.Success ? sel.Index : -1;
                            if (idx >= 0)
                            {
                                hasSql = true;
                                parseOk = io.AnalyzeSql(s.Text[(idx + 1)..], ctx);
                            }
                            else if (Regex.IsMatch(s.Text, @"\sFOR\s", RegexOptions.IgnoreCase))
                            {
                                hasSql = true;
                                io.AddUnknown(ColumnIoUnknownKind.DynamicSql, null, null, ctx, s.Raw);
                            }
                            break;
                        }

                    case PlSqlStatementKind.ExecuteImmediate:
                        {
                            hasSql = true;
                            // Reads Raw rather than Text. A literal is analyzed under a context
                            // marked dynamic.
                            var literal = ExtractLiteralSql(s.Raw);
                            if (literal is null)
                            {
                                io.AddUnknown(ColumnIoUnknownKind.DynamicSql, null, null, ctx, s.Raw);
                            }
                            else
                            {
                                parseOk = io.AnalyzeSql(literal, ctx.WithDynamic());
                            }
                            break;
                        }
                }

                if (hasSql) seen++;
                if (parseOk) parsed++;

                // Checked after every statement. The single TooLarge entry carries the context of
                // the statement where the cap tripped.
                if (io.CapReached && !capped)
                {
                    capped = true;
                    io.AddUnknown(ColumnIoUnknownKind.TooLarge, null, null, ctx, $"limit {_maxAccesses}");
                }
            }
        }

        if (capped && skippedAfterCap > 0)
        {
            unknowns.Add(new ColumnIoUnknown(ColumnIoUnknownKind.TooLarge, null, null, 0,
                units[^1].Name, $"remaining statements {skippedAfterCap}"));
        }

        // Placed at index 0 under the first unit's name so the dictionary problem is listed ahead
        // of every other unknown.
        if (!string.IsNullOrEmpty(dict?.Failure))
        {
            unknowns.Insert(0, new ColumnIoUnknown(ColumnIoUnknownKind.DictionaryUnavailable, null, null, 0,
                units[0].Name, dict.Failure));
        }

        return new ColumnIoResult
        {
            Accesses = accesses,
            Unknowns = unknowns,
            Tables = tables,
            SqlStatementsSeen = seen,
            SqlStatementsParsed = parsed,
            DictionaryFailure = dict?.Failure
        };
    }

    /// <summary>멤버의 매개변수/선언/FOR·FORALL 루프 변수 이름을 로컬로 수집한다.</summary>
    private static void CollectLocalNames(PlSqlMemberUnit unit, HashSet<string> names)
    {
        foreach (var s in unit.Statements)
        {
            switch (s.Kind)
            {
                case PlSqlStatementKind.ProcedureDecl:
                case PlSqlStatementKind.FunctionDecl:
                    {
                        // The greedy Singleline group takes everything from the first '(' to the
                        // last ')'. Example: "PROCEDURE p(a IN NUMBER, b OUT VARCHAR2)" adds A and
                        // B.
                        var m = RxMemberHead.Match(s.Text);
                        if (m.Success)
                        {
                            foreach (var part in m.Groups[1].Value.Split(','))
                            {
                                var first = FirstWord(part);
                                if (first is not null) names.Add(first);
                            }
                        }
                        break;
                    }
                case PlSqlStatementKind.Declaration:
                    {
                        var m = RxCursorDecl.Match(s.Text);
                        if (m.Success)
                        {
                            // A cursor name also counts as local, and the simple-declaration check
                            // is skipped for it.
                            names.Add(m.Groups[1].Value.ToUpperInvariant());
                            break;
                        }
                        var d = RxSimpleDecl.Match(s.Text);
                        if (d.Success)
                        {
                            var first = d.Groups[1].Value.ToUpperInvariant();
                            if (first is not ("CURSOR" or "TYPE" or "SUBTYPE" or "PRAGMA" or "PROCEDURE" or "FUNCTION"))
                                names.Add(first);
                        }
                        break;
                    }
                case PlSqlStatementKind.ForRangeLoop:
                case PlSqlStatementKind.ForCursorLoop:
                    {
                        // One pattern serves both loop kinds: it captures the loop variable or
                        // record name before IN.
                        var m = RxForRange.Match(s.Text);
                        if (m.Success) names.Add(m.Groups[1].Value.ToUpperInvariant());
                        break;
                    }
                case PlSqlStatementKind.Forall:
                    {
                        // Captures the FORALL index variable.
                        var m = RxForall.Match(s.Text);
                        if (m.Success) names.Add(m.Groups[1].Value.ToUpperInvariant());
                        break;
                    }
            }
        }
    }

    /// <summary>WITH … SELECT 형태의 CTE/공통 하위식 본문만 SELECT로 본다.</summary>
    private static bool LooksLikeCte(string text)
    {
        // Needs a space right after WITH, so a line break there does not match. SELECT may appear
        // anywhere in the text.
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.TrimStart();
        return t.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase)
               && t.Contains("SELECT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>선행 공백을 건너뛴 첫 단어(식별자 문자열)를 대문자로 돌려준다.</summary>
    private static string? FirstWord(string s)
    {
        var t = s.TrimStart();
        var i = 0;
        while (i < t.Length && (char.IsLetterOrDigit(t[i]) || t[i] is '#' or '$' or '_')) i++;
        return i == 0 ? null : t[..i].ToUpperInvariant();
    }

    /// <summary>
    /// EXECUTE IMMEDIATE 문장에서 정적으로 알려진 SQL 문자열만 추출한다.
    /// 첫 실행 인자가 작은따옴표 리터럴이면 그 리터럴을 돌려주고,
    /// 리터럴이 아니거나 문자열 연결(||)이 섞이면 null — 동적 대상 Unknown.
    /// </summary>
    public static string? ExtractLiteralSql(string? raw)
    {
        // Example: "EXECUTE IMMEDIATE 'DELETE FROM t WHERE x = ''A''' USING v" returns "DELETE
        // FROM t WHERE x = 'A'".
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var start = raw.IndexOf('\'');
        if (start < 0) return null;
        // Concatenation before the first quote means the SQL text is built at run time.
        if (raw[..start].Contains("||", StringComparison.Ordinal)) return null;
        // A quote that first appears in the USING clause is a bind argument, not the SQL text.
        if (Regex.IsMatch(raw[..start], @"\bUSING\b", RegexOptions.IgnoreCase)) return null;
        var sb = new System.Text.StringBuilder();
        var i = start + 1;
        while (i < raw.Length)
        {
            if (raw[i] == '\'')
            {
                // A doubled quote inside the literal becomes one quote in the output, and scanning
                // continues.
                if (i + 1 < raw.Length && raw[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                i++;
                break;
            }
            sb.Append(raw[i]);
            i++;
        }
        // If the closing quote is never found, the loop runs to the end and rest is empty, so the
        // collected text is still returned.
        var rest = i < raw.Length ? raw[i..] : string.Empty;
        if (rest.Contains("||", StringComparison.Ordinal)) return null;
        var s = sb.ToString().Trim();
        // An empty or all-blank literal yields null, the same as a non-literal.
        return s.Length == 0 ? null : s;
    }

    /// <summary>FOR x IN ( 서브쿼리 ) 형태의 바깥 괄호를 한 번만 벗긴다.</summary>
    private static string StripOuterParens(string s)
    {
        // Only the first and last characters are checked, and one pair is removed at most.
        var t = s.Trim();
        return t.StartsWith("(", StringComparison.Ordinal) && t.EndsWith(")", StringComparison.Ordinal)
            ? t[1..^1]
            : t;
    }

    /// <summary>
    /// The name may use letters, digits, '_', '$' and '#'. Singleline lets the SQL after IS run
    /// over several lines.
    /// </summary>
    private static readonly Regex RxCursorDecl = new(
        @"^\s*CURSOR\s+([A-Za-z_$#][A-Za-z0-9_$#]*)\s*(?:\([^)]*\))?\s+IS\s+(.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// The lazy group stops at a LOOP that ends the text, so group 2 is just the cursor or
    /// subquery.
    /// </summary>
    private static readonly Regex RxForCursor = new(
        @"^\s*FOR\s+([A-Za-z_$#][A-Za-z0-9_$#]*)\s+IN\s+(.+?)\s*LOOP\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex RxForRange = new(
        @"^\s*FOR\s+([A-Za-z_$#][A-Za-z0-9_$#]*)\s+IN\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RxForall = new(
        @"^\s*FORALL\s+([A-Za-z_$#][A-Za-z0-9_$#]*)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The character after the gap may be a double quote, which allows quoted type names.
    /// </summary>
    private static readonly Regex RxSimpleDecl = new(
        @"^\s*([A-Za-z_$#][A-Za-z0-9_$#]*)\s+(?:CONSTANT\s+)?[A-Za-z_$#""]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Optional CREATE [OR REPLACE] prefix. Group 1 is the whole parameter list inside the outer
    /// parentheses.
    /// </summary>
    private static readonly Regex RxMemberHead = new(
        @"^\s*(?:CREATE\s+(?:OR\s+REPLACE\s+)?)?(?:PROCEDURE|FUNCTION)\s+" +
        @"[A-Za-z_$#][A-Za-z0-9_$#]*\s*\((.*)\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
}

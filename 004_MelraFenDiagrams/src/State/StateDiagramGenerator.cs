using System.Text;
using System.Text.RegularExpressions;
using MelraFen.Core.ObjectParser;

namespace MelraFen.Diagrams.State;

/// <summary>
/// 상태 다이어그램(<c>stateDiagram-v2</c>) 후보 컬럼.
/// </summary>
public sealed record StateColumnCandidate(string Table, string Column, int Hits)
{
    public string Display => $"{Table}.{Column} (×{Hits})";
}

/// <summary>
/// 상태 테이블의 라이프사이클 다이어그램.
///
/// <para>테이블의 상태/구분 컬럼이 UPDATE에서 어떤 값에서 어떤 값으로 바뀌는지를 모은다.</para>
///
/// <para><b>AST가 아니다</b>. 이 도구가 읽는 것은 의존성 추출기가 남긴
/// SQL 조각뿐이다. WHERE 절의 리터럴이 "어떤 상태에서"를, SET 절의
/// 리터럴이 "어떤 상태로"를 주는데, 한 조각 안에 SET 값이 있을 때만 전이로
/// 묶는다. 변수 대입으로 값을 넘긴 전이는 잡히지 않는다 — 넘어가는 값을 따라가는
/// 일은 추측이지 사실 확인이 아니다.</para>
/// </summary>
public sealed class StateDiagramGenerator
{
    // UPDATE <tbl> <그 뒤의 본문> — SET/WHERE 열거 범위를 고정해 두는 앵커.
    private static readonly Regex RxUpdateSet = new(
        @"UPDATE\s+(?<tbl>[A-Za-z_$#][A-Za-z0-9_$#.]*)(?<rest>[\s\S]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // SET 절 — 다음 WHERE가 나오기 전까지.
    private static readonly Regex RxSetPair = new(
        @"\bSET\b(?<sets>[\s\S]*?)(?:\bWHERE\b|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // <col> = <리터럴|식별자|숫자|'문자' >  한 개.
    private static readonly Regex RxAssign = new(
        @"(?<col>[A-Za-z_$#][A-Za-z0-9_$#]*)\s*=\s*(?<val>'[^']*'|[A-Za-z0-9_$#.]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // WHERE 절 — 맨 끝까지(뒤에 더 구문이 없는 조각이므로).
    private static readonly Regex RxWhereEq = new(
        @"\bWHERE\b(?<w>[\s\S]*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool LooksLikeStateColumn(string column)
    {
        var u = column.ToUpperInvariant();
        // This is a suffix match on the upper-cased name: ORDER_STATUS and PAY_CD qualify, but
        // STATUSES does not.
        if (u.EndsWith("_STATUS", StringComparison.Ordinal) || u.EndsWith("_STATE", StringComparison.Ordinal)
            || u.EndsWith("_GUBUN", StringComparison.Ordinal) || u.EndsWith("_CD", StringComparison.Ordinal)
            || u.EndsWith("_FLAG", StringComparison.Ordinal)) return true;
        return u is "STATUS" or "STATE" or "GUBUN" or "FLAG";
    }

    /// <summary>
    /// <paramref name="obj"/>의 UPDATE들이 대입하는 컬럼을 훑어 상태 컬럼 후보를 모은다.
    /// 정렬: Hits 내림차순, 그다음 Table/Column 오름차순 — 상한을 두더라도 실행마다 같은
    /// 묶음이 나오게 한다.
    /// </summary>
    public IReadOnlyList<StateColumnCandidate> FindCandidates(PlSqlObject obj)
    {
        if (obj == null) return Array.Empty<StateColumnCandidate>();
        var hits = new Dictionary<(string Table, string Column), int>();
        foreach (var up in obj.TableAccesses.Where(t => t.AccessType == TableAccessType.Update))
        {
            foreach (var (col, _) in SetPairs(up.SqlFragment) ?? Enumerable.Empty<(string, string)>())
            {
                if (!LooksLikeStateColumn(col)) continue;
                var key = (up.TableName.ToUpperInvariant(), col.ToUpperInvariant());
                // Each assignment counts, so a column set twice in one fragment adds 2. Case
                // variants of table and column merge into one key.
                hits[key] = hits.TryGetValue(key, out var n) ? n + 1 : 1;
            }
        }
        return hits.Select(kv => new StateColumnCandidate(kv.Key.Table, kv.Key.Column, kv.Value))
                   .OrderByDescending(c => c.Hits)
                   .ThenBy(c => c.Table, StringComparer.Ordinal)
                   .ThenBy(c => c.Column, StringComparer.Ordinal)
                   .ToList();
    }

    // ===== Generate — stateDiagram-v2 소스 =====

    public string Generate(PlSqlObject obj, StateColumnCandidate candidate, DiagramLabels labels)
    {
        labels ??= new DiagramLabels();
        if (obj == null || candidate == null) return string.Empty;
        var transitions = new List<(string From, string To, int Line)>();
        foreach (var up in obj.TableAccesses.Where(t =>
                     t.AccessType == TableAccessType.Update &&
                     string.Equals(t.TableName, candidate.Table, StringComparison.OrdinalIgnoreCase)))
        {
            string? to = null;
            foreach (var (col, val) in SetPairs(up.SqlFragment) ?? Enumerable.Empty<(string, string)>())
                if (string.Equals(col, candidate.Column, StringComparison.OrdinalIgnoreCase)) to = Clean(val);
            if (to == null) continue;
            // Without an equality on the column in WHERE, the source state is "?", which Id turns
            // into UNKNOWN. For example, "WHERE id = 5" yields UNKNOWN --> DONE.
            var from = WhereValue(up.SqlFragment, candidate.Column) ?? "?";
            transitions.Add((from, to, up.LineNumber));
        }
        if (transitions.Count == 0) return string.Empty;

        var sb = new StringBuilder();
        sb.AppendLine("stateDiagram-v2");
        sb.AppendLine($"    %% {candidate.Table}.{candidate.Column}");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in transitions.OrderBy(t => t.Line))
        {
            var line = $"    {Id(t.From)} --> {Id(t.To)} : L{t.Line}";
            // The line number is part of the text, so only repeats from the same source line are
            // dropped. The same transition on two different lines appears twice.
            if (seen.Add(line)) sb.AppendLine(line);
        }
        return sb.ToString();
    }

    /// <summary>
    /// SET 절의 <c>&lt;col&gt; = &lt;leaf&gt;</c> 쌍들. leaf는 '문자열' · 숫자 · 식별자/점표기.
    /// </summary>
    private static IEnumerable<(string Col, string Val)> SetPairs(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) yield break;
        var um = RxUpdateSet.Match(sql);
        // With no UPDATE keyword in the fragment, the whole text is searched for SET.
        var rest = um.Success ? um.Groups["rest"].Value : sql;
        // The lazy match stops at the first WHERE, which keeps WHERE equalities out of the SET
        // pairs.
        var sm = RxSetPair.Match(rest);
        if (!sm.Success) yield break;
        foreach (Match m in RxAssign.Matches(sm.Groups["sets"].Value))
            yield return (m.Groups["col"].Value, m.Groups["val"].Value);
    }

    /// <summary>WHERE 절에서 <paramref name="column"/>= 값.</summary>
    private static string? WhereValue(string? sql, string column)
    {
        if (string.IsNullOrWhiteSpace(sql)) return null;
        // Everything after the first WHERE is scanned, and the first equality on the column wins.
        var wm = RxWhereEq.Match(sql);
        if (!wm.Success) return null;
        foreach (Match m in RxAssign.Matches(wm.Groups["w"].Value))
            if (string.Equals(m.Groups["col"].Value, column, StringComparison.OrdinalIgnoreCase))
                return Clean(m.Groups["val"].Value);
        return null;
    }

    /// <summary>따옴표를 벗긴다.</summary>
    private static string Clean(string v) => v.Trim().Trim('\'').Trim();

    /// <summary>상태값이 식별자 문자 밖이면 노드 id에 쓸 수 없으니 바꾼다.</summary>
    private static string Id(string v)
    {
        var idChars = new string(v.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        if (idChars.Length == 0 || idChars == "_") return "UNKNOWN";
        // An id that starts with a digit gets a prefix: "10" becomes "s10" and "A-1" becomes
        // "A_1". An empty value or a single non-identifier character becomes UNKNOWN.
        return char.IsDigit(idChars[0]) ? "s" + idChars : idChars;
    }
}

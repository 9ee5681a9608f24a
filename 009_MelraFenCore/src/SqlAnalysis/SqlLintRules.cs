using System.Text.RegularExpressions;

namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// SQL 품질 경고 규칙 모음 — 저장 여부는 사용자 판단.
/// </summary>
public static class SqlLintRules
{
    /// <summary>
    /// TO_DATE·TO_CHAR 형식 문자열 누락 경고. 없으면 null.
    /// TO_DATE 검사와 TO_CHAR 검사를 분리해 각각 형식이 빠지면 경고한다.
    /// TO_CHAR 검사는 문자열 리터럴을 먼저 비운 텍스트에서 한다.
    /// </summary>
    public static string? CheckDateFormatIssues(string sql)
    {
        // 문자열 리터럴은 길이를 유지한 채 비운다.
        var stripped = Regex.Replace(sql, @"'[^']*'", m => new string('x', m.Length));
        var warnings = new List<string>();
        // This check reads the raw SQL, because it needs the literal itself. It flags only a lone
        // literal argument, such as TO_DATE('2024-01-01'). TO_DATE(col) with no format is not
        // flagged.
        if (Regex.IsMatch(sql, @"\bTO_DATE\s*\(\s*'[^']*'\s*\)", RegexOptions.IgnoreCase))
            warnings.Add("TO_DATE — 날짜 형식 문자열 누락 (예: TO_DATE('2024-01-01','YYYY-MM-DD'))");
        // This check reads the stripped text, so commas or ')' inside literals cannot end the
        // first argument early. For example, 'a,b' becomes xxxxx.
        if (Regex.IsMatch(stripped, @"\bTO_CHAR\s*\([^,)]+\)", RegexOptions.IgnoreCase))
            warnings.Add("TO_CHAR — 출력 형식 문자열 누락 (예: TO_CHAR(SYSDATE,'YYYY-MM-DD HH24:MI:SS'))");
        // Each warning goes on its own line. The method returns null, not an empty string, when
        // nothing is found.
        return warnings.Count > 0 ? string.Join("\n", warnings) : null;
    }
}

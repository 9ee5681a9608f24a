using System.Text.RegularExpressions;

namespace MelraFen.Core.SqlBuilder;

/// <summary>
/// DEFAULT 식 허용 정책(DDL 컬럼 마법사). 이번 판은 "확실한 안전 표본"만 통과시키고 복합 식은 거부한다.
/// 허용: NULL, 숫자([-]?\d+(\.\d+)?), 단순 문자열('...'), SYSDATE/SYSTIMESTAMP/CURRENT_DATE/CURRENT_TIMESTAMP/USER/SYS_GUID().
/// 거부: 괄호 식/ORDER BY 등 복합 식, ';', '--', '/*', 줄바꿈 포함 전부. 실패 메시지는 호출자(텍스트 UI)가 보여준다.
/// </summary>
public static class DefaultExpressionPolicy
{
    public const string RejectionMessage =
        "이 기본값 식은 이번 판에서 지원하지 않습니다. 복잡한 기본값은 「에디터로 전송」으로 직접 작성해 주십시오.";

    /// <summary>
    /// No exponent, leading plus or bare fraction: "1e3", "+5" and ".5" are rejected.
    /// </summary>
    private static readonly Regex NumberLiteral = new(@"^-?\d+(\.\d+)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A doubled quote counts as one character, so 'O''Brien' passes but 'a'b' does not.
    /// </summary>
    private static readonly Regex StringLiteral = new(@"^'(?:[^']|'')*'$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly string[] AllowedFunctions =
    {
        "SYSDATE", "SYSTIMESTAMP", "CURRENT_DATE", "CURRENT_TIMESTAMP", "USER", "SYS_GUID()"
    };

    /// <summary>빈 문자열/공백도 허용(기본값 없음)으로 본다.</summary>
    public static bool IsAllowed(string? expr)
    {
        // Null or blank means no default, so it passes.
        if (string.IsNullOrWhiteSpace(expr)) return true;
        var e = expr.Trim();

        // 주석/문자열 확장 공격 차단: 일단 위험 토큰이 보이면 다른 판정보다 우선 거부한다.
        if (e.Contains(';') || e.Contains("--") || e.Contains("/*") || e.Contains('\n') || e.Contains('\r')) return false;

        // Every check matches the whole trimmed text, so "SYSDATE + 1" matches nothing and is
        // rejected.
        if (string.Equals(e, "NULL", System.StringComparison.OrdinalIgnoreCase)) return true;
        if (NumberLiteral.IsMatch(e)) return true;
        if (StringLiteral.IsMatch(e)) return true;
        if (System.Array.Exists(AllowedFunctions, f => string.Equals(e, f, System.StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }
}

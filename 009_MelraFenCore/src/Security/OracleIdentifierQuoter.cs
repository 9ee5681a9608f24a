using System.Text.RegularExpressions;

namespace MelraFen.Core.Security;

/// <summary>
/// Oracle 객체 식별자를 인용합니다. 큰따옴표가 포함된 이름은 거부해 인젝션을 막고,
/// 일반 대문자 식별자가 아니면 큰따옴표로 감쌉니다.
/// </summary>
public static class OracleIdentifierQuoter
{
    // 일반 식별자 규칙: 대문자/숫자/_, $, # 만 허용 (큰따옴표 인용 필요 없는 형태)
    private static readonly Regex PlainUpper =
        new("^[A-Z][A-Z0-9_$#]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// 이름을 큰따옴표로 인용합니다. 일반 대문자 식별자는
    /// 그대로 남기고, 대소문자가 섞이거나 특수문자가 포함되면 "..."로 감쌉니다.
    /// 내부에 따옴표가 있으면 ArgumentException을 던집니다.
    /// </summary>
    public static string Quote(string name)
    {
        // Null or blank input comes back unchanged, with null returned as "".
        if (string.IsNullOrWhiteSpace(name)) return name ?? string.Empty;
        // A name containing a double quote is rejected rather than escaped by doubling the quote.
        if (name.Contains('"'))
            throw new ArgumentException("이름에 큰따옴표가 들어 있어 인용할 수 없습니다: " + name);

        // Example: EMP stays EMP; emp becomes "emp" and MY TABLE becomes "MY TABLE". In Oracle, a
        // quoted name is matched case-sensitively.
        return PlainUpper.IsMatch(name) ? name : "\"" + name + "\"";
    }

    /// <summary>스키마가 있으면 "owner"."name", 없으면 "name"으로 조립합니다.</summary>
    public static string QuoteQualified(string owner, string name)
        => string.IsNullOrWhiteSpace(owner)
            ? Quote(name)
            : Quote(owner) + "." + Quote(name);
}

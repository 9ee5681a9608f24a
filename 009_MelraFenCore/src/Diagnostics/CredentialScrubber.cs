using System.Text.RegularExpressions;

namespace MelraFen.Core.Diagnostics;

/// <summary>
/// 오류 메시지·접속 문자열에 섞여 나온 비밀번호를 가려요.
/// </summary>
/// <remarks>
/// <c>Password=…</c>/<c>Pwd=…</c> 같은 접속 문자열 키와 <c>IDENTIFIED BY …</c> 절의 값을
/// <see cref="Mask"/> 로 바꾸고, 가린 개수를 함께 돌려줘요. 키 이름은 그대로 남겨요.
/// </remarks>
public static class CredentialScrubber
{
    /// <summary>가린 값 자리에 들어가는 글자.</summary>
    public const string Mask = "****";

    // Password / Pwd / Proxy Password = 값. 값은 "…", '…' 또는 ; 전까지.
    private static readonly Regex KeyValue = new(
        @"(?<key>\b(?:proxy\s+)?(?:password|pwd)\s*=\s*)(?<value>""[^""]*""|'[^']*'|[^;\s""']+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // CREATE/ALTER USER … IDENTIFIED BY 값, CREATE DATABASE LINK … IDENTIFIED BY 값.
    private static readonly Regex IdentifiedBy = new(
        @"(?<key>\bidentified\s+by\s+)(?<value>""[^""]*""|[^\s;""]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// 비밀번호 값을 가린 글과 가린 개수. 가릴 것이 없으면 원문과 0 을 돌려줘요.
    /// </summary>
    public static (string Scrubbed, int MaskedCount) Scrub(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return (raw ?? string.Empty, 0);

        int count = 0;
        string Replace(Match m)
        {
            count++;
            return m.Groups["key"].Value + Mask;
        }

        var scrubbed = KeyValue.Replace(raw, Replace);
        scrubbed = IdentifiedBy.Replace(scrubbed, Replace);
        return (scrubbed, count);
    }
}

/*
 * Loads a package's specification and body text from ALL_SOURCE. Each PROCEDURE or FUNCTION
 * declared in the specification is paired with the first body line that defines a routine of that
 * name. LoadAsync and ParseItemsAsync both fetch the spec and then the body through the session
 * passed in, and both rely on the regex-based ParseItems.
 */
namespace MelraFen.Core.Services;

using System.Text.RegularExpressions;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

public class SpecBodyService(IOracleSession session) : ISpecBodyService
{
    private readonly IOracleSession _session = session;

    // 패키지 헤더 + 바디 소스 로드
    public async Task<SpecBodyPair> LoadAsync(string owner, string packageName, IOracleSession session, CancellationToken ct = default)
    {
        var spec = await GetSourceAsync(session, owner, packageName, "PACKAGE", ct);
        var body = await GetSourceAsync(session, owner, packageName, "PACKAGE BODY", ct);
        var items = ParseItems(spec, body);
        return new SpecBodyPair(owner, packageName, spec, body, items);
    }

    // 프로시저/함수 항목 파싱 (정의부 + 구현부 줄 번호 매칭)
    public async Task<IReadOnlyList<SpecItem>> ParseItemsAsync(string owner, string packageName, IOracleSession session, CancellationToken ct = default)
    {
        var spec = await GetSourceAsync(session, owner, packageName, "PACKAGE", ct);
        var body = await GetSourceAsync(session, owner, packageName, "PACKAGE BODY", ct);
        return ParseItems(spec, body);
    }

    // ALL_SOURCE 소스 읽기
    private static async Task<string> GetSourceAsync(IOracleSession session, string owner, string name, string type, CancellationToken ct)
    {
        SqlIdentifierGuard.ValidateQualified(owner);
        SqlIdentifierGuard.ValidateQualified(name);
        // PACKAGE BODY becomes PACKAGE_BODY only for the identifier check; the bound type value
        // keeps its space.
        SqlIdentifierGuard.ValidateQualified(type.Replace(' ', '_'));
        var r = await session.ExecuteAsync(
            "SELECT TEXT FROM ALL_SOURCE WHERE OWNER = :owner AND NAME = :name AND TYPE = :type ORDER BY LINE",
            new Dictionary<string, object> { ["owner"] = owner.ToUpperInvariant(), ["name"] = name.ToUpper(), ["type"] = type.ToUpper() }, ct);
        var dt = QueryFailureGuard.RequireTable(r, $"{owner}.{name} ({type}) 소스(ALL_SOURCE)");
        // Rows are joined with no separator, so line breaks come only from the TEXT values
        // themselves.
        return string.Join("", dt.Rows.Cast<System.Data.DataRow>().Select(row => row["TEXT"]?.ToString() ?? ""));
    }

    // PROCEDURE/FUNCTION 정의와 바디 매칭
    private static IReadOnlyList<SpecItem> ParseItems(string spec, string body)
    {
        var items = new List<SpecItem>();
        // The optional parameter group stops at the first closing parenthesis, so the captured
        // signature ends there.
        var procRx = new Regex(@"(PROCEDURE|FUNCTION)\s+(\w+)\s*(\([^)]*\))?", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        foreach (Match m in procRx.Matches(spec))
        {
            var type = m.Groups[1].Value.ToUpper();
            var name = m.Groups[2].Value;
            var sig = m.Value.Trim();
            var specLine = spec[..m.Index].Count(c => c == '\n') + 1;
            int? bodyLine = null;
            // 바디에서 동일 이름의 PROCEDURE/FUNCTION 검색
            var bodyMatch = Regex.Match(body, @"\b(PROCEDURE|FUNCTION)\s+" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase);
            if (bodyMatch.Success)
                bodyLine = body[..bodyMatch.Index].Count(c => c == '\n') + 1;
            items.Add(new SpecItem(name, type, specLine, bodyLine, sig));
        }
        return items.AsReadOnly();
    }
}

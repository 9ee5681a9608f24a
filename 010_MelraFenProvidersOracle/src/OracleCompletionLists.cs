using MelraFen.Abstractions;
using MelraFen.Core.SqlAnalysis;

namespace MelraFen.Providers.Oracle;

/// <summary>자동 완성에 쓰는 키워드·스니펫 목록.
/// <para>공통 카탈로그(<see cref="SqlCompletionCatalog"/>)의 키워드를 그대로 쓰고,
/// 스니펫은 이름과 본문으로 <see cref="SqlSnippet"/> 을 만들어 담는다.</para></summary>
public static class OracleCompletionLists
{
    /// <summary>
    /// These are the shared catalog keywords, exposed unchanged.
    /// </summary>
    public static IReadOnlyList<string> Keywords { get; } = SqlCompletionCatalog.Keywords;

    /// <summary>
    /// The snippet list is built once, at type initialisation, from the catalog's name and body
    /// pairs, and is read-only.
    /// </summary>
    public static IReadOnlyList<SqlSnippet> Snippets { get; } = SqlCompletionCatalog.Snippets
        .Select(s => new SqlSnippet(s.Item1, s.Item2))
        .ToList()
        .AsReadOnly();
}

namespace MelraFen.Core.Services;

using System.Text.RegularExpressions;
using MelraFen.Abstractions;

/// <summary>"오브젝트 찾기" 검색 단어 매칭 — 검색 단어는 정규식이 아니라 원문 그대로의 문자열로 찾는다.</summary>
/// <remarks>
/// <para><b>단어 경계:</b> 양끝이 <c>[A-Za-z0-9_$#]</c>(ASCII 영문자·숫자와 <c>_ $ #</c>)가 아닌 자리에서만 매치. 예: 검색 단어 <c>EMP</c> 는 <c>EMPLOYEE</c>·<c>#EMP</c> 처럼 단어 경계 안쪽에 나타나면 매치하지 않는다.</para>
/// <para><b>대소문자:</b> 기본 무시(`IgnoreCase`) — <c>emp</c> 는 <c>EMP</c>·<c>Emp</c>를 모두 찾는다.</para>
/// </remarks>
public static class TermMatcher
{
    /// <summary>
    /// This text goes inside a regex character class. It is ASCII only, so Korean or accented
    /// letters next to a term count as boundaries.
    /// </summary>
    private const string BoundaryChars = "A-Za-z0-9_$#";

    /// <summary>텍스트 안에 나타나는 모든 검색 단어 매치의 (시작 오프셋, 매치된 단어) 쌍을 오프셋 순으로 나열한다.</summary>
    public static IReadOnlyList<(int Offset, string MatchedTerm)> FindAll(string text, IReadOnlyList<string> terms, bool caseSensitive = false)
    {
        var results = new List<(int, string)>();
        if (string.IsNullOrEmpty(text) || terms is not { Count: > 0 })
        {
            return results;
        }

        RegexOptions regexOptions = RegexOptions.None;
        if (!caseSensitive)
        {
            regexOptions |= RegexOptions.IgnoreCase;
        }

        foreach (var term in terms)
        {
            // Empty terms are skipped and produce no matches.
            if (string.IsNullOrEmpty(term))
            {
                continue;
            }

            var regex = BuildBoundaryRegex(term, regexOptions);
            foreach (Match m in regex.Matches(text))
            {
                // Two terms that differ only in case can report the same offset when matching
                // ignores case.
                results.Add((m.Index, term));
            }
        }

        // List.Sort is not stable, so the order of different terms found at the same offset is not
        // fixed.
        results.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        return results;
    }

    /// <summary>텍스트가 <paramref name="terms"/>를 모두(<see cref="SearchTermMode.AllTerms"/>) /
    /// 어느 하나(<see cref="SearchTermMode.AnyTerm"/>) 포함하는지 판정한다.</summary>
    public static bool IsMatch(string text, IReadOnlyList<string> terms, SearchTermMode mode, bool caseSensitive = false)
    {
        if (string.IsNullOrEmpty(text) || terms is not { Count: > 0 })
        {
            return false;
        }

        RegexOptions options = RegexOptions.None;
        if (!caseSensitive)
        {
            options |= RegexOptions.IgnoreCase;
        }

        bool Contains(string term) => !string.IsNullOrEmpty(term) && BuildBoundaryRegex(term, options).IsMatch(text);

        // Under AllTerms a single empty term makes the whole result false; under AnyTerm empty
        // terms are ignored.
        return mode == SearchTermMode.AllTerms
            ? terms.All(Contains)
            : terms.Any(Contains);
    }

    private static Regex BuildBoundaryRegex(string term, RegexOptions options)
    {
        // Escaping makes regex metacharacters literal, so "A.B" matches only "A.B".
        string escaped = Regex.Escape(term);
        // The lookarounds are zero-width and consume no neighbouring characters. The start and end
        // of the text count as boundaries, so "EMP" matches in "A.EMP" but not in "EMP_ID".
        return new Regex($@"(?<![{BoundaryChars}]){escaped}(?![{BoundaryChars}])", options);
    }
}

/*
 * Tests names against a filter pattern. A blank pattern matches every name, and a null name
 * matches no real pattern. The pattern is trimmed first. Without '*' or '?' it becomes a
 * case-insensitive substring test; with one it becomes an anchored, case-insensitive regex that is
 * cached per trimmed pattern.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace MelraFen.Core.Text;

/// <summary>이름 필터 패턴. '*'·'?' 와일드카드가 있으면 전체 일치(대소문자 무시), 없으면 대소문자 무시 부분 일치예요.</summary>
public static class NamePattern
{
    /// <summary>
    /// Keyed by the trimmed pattern, so " a*" and "a*" share one compiled regex.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> _cache = new();

    public static bool HasWildcard(string? pattern)
        => !string.IsNullOrEmpty(pattern) && (pattern.Contains('*') || pattern.Contains('?'));

    public static bool IsMatch(string? name, string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return true;
        }
        if (name == null)
        {
            return false;
        }
        var trimmed = pattern.Trim();
        if (!HasWildcard(trimmed))
        {
            return name.Contains(trimmed, StringComparison.OrdinalIgnoreCase);
        }
        return GetRegex(trimmed).IsMatch(name);
    }

    private static Regex GetRegex(string pattern)
        => _cache.GetOrAdd(pattern, p => new Regex(
            ToRegexPattern(p),
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant));

    private static string ToRegexPattern(string glob)
    {
        var sb = new StringBuilder(glob.Length + 8);
        // The anchors force a whole-name match: "ab?" matches "abc" but not "abcd".
        sb.Append('^');
        foreach (var c in glob)
        {
            switch (c)
            {
                case '*':
                    sb.Append(".*");
                    continue;
                case '?':
                    sb.Append('.');
                    continue;
            }
            // Escaping keeps other regex characters literal: "a.b*" becomes "^a\.b.*$".
            sb.Append(Regex.Escape(c.ToString()));
        }
        sb.Append('$');
        return sb.ToString();
    }
}

using System.Text.RegularExpressions;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.CodeGen;

/// <summary>
/// 테이블의 컬럼 코멘트 사전 — 생성된 코드의 필드/속성/DTO 옆에 코멘트를 붙이기 위한 값객체.
/// <para><b>성공 상태(<see cref="ColumnCommentState.Available"/>)에서만</b> 사전이 들어 있고, 비성공 상태에서는
/// 항상 빈 사전이다. 그래서 "성공인데 코멘트 0개" 라는 잘못된 성공 출력을 만들지 못한다.</para>
/// <para>이 값객체는 <b>값 표현</b>만 담당한다. 조회는 호출자가 한다.</para>
/// </summary>
public sealed class ColumnCommentSet
{
    /// <summary>
    /// One shared empty map for every non-success set; it is never exposed for writing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private readonly IReadOnlyDictionary<string, string> _map;

    /// <summary>컬럼 코멘트 읽기 결과 상태.</summary>
    public ColumnCommentState State { get; }

    /// <summary>DB 실패 종류.</summary>
    public DbFailureKind FailureKind { get; }

    /// <summary>비성공 상태의 진단용 사유.</summary>
    public string? Detail { get; }

    private ColumnCommentSet(
        ColumnCommentState state,
        IReadOnlyDictionary<string, string> map,
        DbFailureKind failureKind,
        string? detail)
    {
        State = state;
        _map = map;
        FailureKind = failureKind;
        Detail = detail;
    }

    /// <summary>조회된 코멘트 사전으로 만든 성공 세트(컬럼명→코멘트, 대소문자 무시). 방어 복사.</summary>
    public static ColumnCommentSet Available(IReadOnlyDictionary<string, string> map)
    {
        ArgumentNullException.ThrowIfNull(map);

        // 성공(Available) + 빈 사전 조합(= 성공인데 코멘트 0건, '성공 위장')은 만들 수 없다 —
        // 코멘트가 0건이면 Empty(ColumnCommentState.DictionaryEmpty) 를 써라.
        if (map.Count == 0)
        {
            throw new ArgumentException(
                $"성공인데 코멘트 사전이 0건인 객체는 만들 수 없어요 (G-INV-3) — Empty({nameof(ColumnCommentState)}.DictionaryEmpty) 를 쓰세요.",
                nameof(map));
        }

        // The copy makes later changes to the caller's map invisible here, and it forces
        // case-insensitive lookup whatever comparer the input used.
        var copy = new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase);
        // The success state always carries FailureKind Unknown and a null Detail.
        return new ColumnCommentSet(ColumnCommentState.Available, copy, DbFailureKind.Unknown, null);
    }

    /// <summary>
    /// 코멘트를 쓸 수 없는 세트(<paramref name="why"/> 명시). 실패 종류(<paramref name="kind"/>)와
    /// 사유(<paramref name="detail"/>)를 함께 담을 수 있다.
    /// </summary>
    public static ColumnCommentSet Empty(
        ColumnCommentState why,
        DbFailureKind kind = DbFailureKind.Unknown,
        string? detail = null)
    {
        // 성공(Available) + 빈 사전 조합은 구성 불가 — 성공은 Available(map) 로만.
        if (why == ColumnCommentState.Available)
        {
            throw new ArgumentException(
                $"Available 상태는 Empty() 로 만들 수 없어요 (G-INV-3) — {nameof(Available)}(map) 을 쓰세요.",
                nameof(why));
        }

        return new ColumnCommentSet(why, EmptyMap, kind, detail);
    }

    /// <summary>
    /// 필드/속성 옆 코드 주석에 넣을 라벨 — 한 줄로 정정된 코멘트(<see cref="CommentTextSanitizer"/> 정본),
    /// 없으면 컬럼명.
    /// </summary>
    public string LabelFor(string columnName)
    {
        // Outside Available the map is always empty, but checking the state keeps the rule
        // explicit.
        if (State == ColumnCommentState.Available
            && _map.TryGetValue(columnName, out var comment))
        {
            // A comment that normalizes to empty, such as one made only of spaces or controls,
            // falls back to the column name.
            var normalized = CommentTextSanitizer.Normalize(comment);
            if (!string.IsNullOrEmpty(normalized))
                return normalized;
        }

        return columnName;
    }

    /// <summary>
    /// DTO 필드/속성 옆에 붙이는 코드 주석 라벨 — 한 줄로 정정된 코멘트(<see cref="CommentTextSanitizer"/>),
    /// 없으면 빈 문자열(생성기는 주석 자체를 생략한다).
    /// </summary>
    public string RawLabel(string columnName)
    {
        if (State == ColumnCommentState.Available
            && _map.TryGetValue(columnName, out var comment))
        {
            var normalized = CommentTextSanitizer.Normalize(comment);
            if (!string.IsNullOrEmpty(normalized))
                return normalized;
        }

        return string.Empty;
    }

    /// <summary>실제 코멘트(정정 후 결과가 비어있지 않음)가 있는 컬럼인지.</summary>
    public bool HasComment(string columnName)
        => State == ColumnCommentState.Available
           && _map.TryGetValue(columnName, out var comment)
           && !string.IsNullOrEmpty(CommentTextSanitizer.Normalize(comment));

    /// <summary>공백만이 아닌 실제 코멘트가 달린 컬럼 수(빈 값은 없는 것과 같음).</summary>
    public int CommentedCount
    {
        get
        {
            // Counts only comments that are non-empty after normalizing, so whitespace-only
            // entries are not counted.
            if (State != ColumnCommentState.Available)
                return 0;

            var count = 0;
            foreach (var comment in _map.Values)
            {
                if (!string.IsNullOrEmpty(CommentTextSanitizer.Normalize(comment)))
                    count++;
            }

            return count;
        }
    }

}

/// <summary>
/// DB 코멘트(Oracle COMMENT ON COLUMN 본문)를 코드/응답에 내보낼 때 쓰는 정정 정본 — 거부·잘라내기 대신 정정한다.
/// <code>Normalize</code> — null/빈 문자열 → 빈 문자열, 줄·탭 등 개행류는 공백 하나로, 그 외 제어문자 제거,
/// 연속 공백을 하나로 접고 trim, <c>MaxLength</c> 초과 시 자르고 '…' 를 붙임(자른 끝이 HighSurrogate 면
/// 한 글자 앞에서 자름), HTML '&lt;'/'&gt;' 문자는 유지한다(출력면 안전성은 각 escape 가 맡는다).
/// </summary>
public static class CommentTextSanitizer
{
    /// <summary>정정된 라벨의 최대 길이(문자 수).</summary>
    public const int MaxLength = 120;

    // U+0085 NEL / U+2028 LineSeparator / U+2029 ParagraphSeparator 포함.
    private static readonly Regex MultiSpace = new(" {2,}", RegexOptions.Compiled);
    /// <summary>
    /// Tab and the other separators become spaces instead of being removed, so the words on either
    /// side stay apart.
    /// </summary>
    private static readonly HashSet<char> LineBreakLike = ['\n', '\r', '\t', '\v', '\f', '\u0085', '\u2028', '\u2029'];

    /// <summary>
    /// 한 줄 라벨로 정정한다
    /// (null/빈 문자열 → 빈 문자열, 개행류 → 공백, 제어문자 제거, 연속 공백 접기·trim, 120자 초과 시 자르고 '…').
    /// </summary>
    public static string Normalize(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
            return string.Empty;

        // 개행류/그 외 제어는 라벨이 한 줄이 되도록 정정한다.
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var c in raw)
        {
            if (LineBreakLike.Contains(c))
                sb.Append(' ');
            else if (!IsOtherControl(c))
                sb.Append(c);
        }

        // Collapsing runs of spaces happens after the replacement, so "a\r\nb" becomes "a b"
        // rather than "a  b".
        var normalized = MultiSpace.Replace(sb.ToString(), " ").Trim();
        return Truncate(normalized);
    }

    private static bool IsOtherControl(char c)
        => !LineBreakLike.Contains(c) && (c <= 0x1f || (c >= 0x7f && c <= 0x9f));

    private static string Truncate(string s)
    {
        if (s.Length <= MaxLength)
            return s;

        var cut = MaxLength;
        // Example: a 130-char string whose char 120 is a high surrogate is cut to 119 chars plus
        // '…', so no half pair is left.
        if (char.IsHighSurrogate(s[cut - 1]))
            cut--;
        return s[..cut] + "…";
    }

    /// <summary>Java 블록 주석 본문 안에 넣을 값 — 주석 여닫는 토큰('*/', '/*')을 끊는다.</summary>
    public static string ForJavaBlockComment(string label)
        => label.Replace("*/", "* /", StringComparison.Ordinal)
                .Replace("/*", "/ *", StringComparison.Ordinal);

    /// <summary>XML 속성 값 안에 넣을 값 — 정정된 코멘트는 '&lt;'/'&gt;' 를 유지하므로 속성 이스케이프.</summary>
    public static string ForXmlAttribute(string label)
        => System.Security.SecurityElement.Escape(label) ?? string.Empty;

    /// <summary>JavaScript 문자열 리터럴 안에 넣을 값 — 역슬래시·큰따옴표 이스케이프 및 '&lt;/' 로 script 를 깨는 경로 차단(&lt;/script&gt; 방지).</summary>
    public static string ForJsString(string label)
        => label.Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("\"", "\\\"", StringComparison.Ordinal)
                .Replace("</", "<\\/", StringComparison.Ordinal);

    /// <summary>XML 주석(pom.xml 등) 본문 안에 넣을 값 — 연속 하이픈과 끝 하이픈을 공백으로 끊어 주석이 깨지지 않게 한다.</summary>
    public static string ForXmlComment(string label)
    {
        var sb = new System.Text.StringBuilder(label.Length + 8);
        foreach (var c in label)
        {
            // "--" becomes "- -", and each longer run gets a space between every hyphen, since
            // "--" may not appear in an XML comment body.
            if (c == '-' && sb.Length > 0 && sb[^1] == '-')
                sb.Append(' ');
            sb.Append(c);
        }
        // A trailing '-' would join the closing "-->" into "--->", so a space is appended after
        // it.
        if (sb.Length > 0 && sb[^1] == '-')
            sb.Append(' ');
        return sb.ToString();
    }
}

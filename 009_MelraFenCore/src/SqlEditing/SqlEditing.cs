namespace MelraFen.Core.SqlEditing;

// SQL 편집 지원의 순수 판정 로직이다 — 입력 값이 전부고 화면과 무관하다.

/// <summary>
/// 다국어 문자열 키와, 그 키를 찾지 못했을 때 쓰는 폴백 문자열의 쌍.
/// </summary>
public readonly record struct LocalizedText(string Key, string Fallback);

/// <summary>
/// 토글 기능(MERGE 가드, 자동 콤마) 하나의 런타임 상태 — 켜 달라는 요청과
/// 실제 적용 여부를 따로 들고, 지금 상태에 맞는 헤더 문구를 고른다.
///
/// toggle 한 번으로 Requested만 뒤집고, 끌 때는 Applied도 지운다. Applied는 호출자가
/// 실제 적용 여부에 따라 <see cref="MarkApplied"/>로 명시해 갱신해야 한다.
/// </summary>
public sealed class EditorFeatureToggle
{
    private readonly LocalizedText _off, _pending, _active;

    public EditorFeatureToggle(LocalizedText off, LocalizedText pending, LocalizedText active)
    {
        _off = off; _pending = pending; _active = active;
    }

    public bool IsRequested { get; private set; }
    public bool IsApplied { get; private set; }

    /// <summary>
    /// Off whenever not requested, whatever IsApplied holds.
    /// </summary>
    public EditorFeatureStatus Status => IsRequested
        ? (IsApplied ? EditorFeatureStatus.Active : EditorFeatureStatus.Pending)
        : EditorFeatureStatus.Off;

    /// <summary>지금 상태에 맞는 헤더 문구.</summary>
    public LocalizedText Header => Status switch
    {
        EditorFeatureStatus.Pending => _pending,
        EditorFeatureStatus.Active => _active,
        _ => _off,
    };

    public bool Toggle()
    {
        IsRequested = !IsRequested;
        // Clearing Applied keeps IsApplied implying IsRequested, so turning the feature back on
        // starts as Pending until MarkApplied is called.
        if (!IsRequested) IsApplied = false;
        return IsRequested;
    }

    /// <summary>
    /// A true value is ignored while not requested; for example, MarkApplied(true) after turning
    /// off leaves the status Off.
    /// </summary>
    public void MarkApplied(bool applied) => IsApplied = IsRequested && applied;
}

// ───────────────────────── 자동 콤마 진행 상태 비교 ─────────────────────────

/// <summary>자동 콤마가 "지금도 유효한 식별자 삽입의 연속"이라고 보관하는 상태 조각.</summary>
public readonly record struct ChainState(int EndOffset, int DocVersion, InsertKind Kind, bool Valid);

public static class EditorInsertChain
{
    /// <summary>
    /// 새 삽입 앞에 붙일 ", " (없으면 빈 문자열).
    ///
    /// 조건:
    /// - 토글 기능이 켜져 있고(<c>autoCommaEnabled</c>)
    /// - 이전 상태가 Valid이고 Kind가 IdentifierList이고
    /// - 새 삽입도 IdentifierList이고
    /// - 이전 삽입이 끝난 자리가 지금 커서이며(caretOffset == last.EndOffset)
    /// - 문서가 바뀌지 않았고(docVersion == last.DocVersion)
    /// - 앞 글자(before)가 있고 콤마/여는 괄호가 아니고 공백류가 아니며 따옴표가 아니다.
    ///   before가 null(문서 맨 앞 같은 경계)이면 콤마를 붙이지 않는다.
    /// </summary>
    public static string Prefix(
        ChainState last, int caretOffset, int docVersion,
        InsertKind now, char? before, bool autoCommaEnabled)
    {
        // Every check must pass. For example, if the last insert ended at 42 in version 7, and the
        // caret is at 42 in version 7 with before 'A', the result is ", ". A different version
        // ends the chain.
        if (!autoCommaEnabled) return "";
        if (!last.Valid || last.Kind != InsertKind.IdentifierList) return "";
        if (now != InsertKind.IdentifierList) return "";
        if (last.EndOffset != caretOffset) return "";
        if (last.DocVersion != docVersion) return "";
        if (before is null) return "";
        // 여는 괄호·쉼표 뒤나 공백·개행 뒤는 이미 목록의 경계라 쉼표를 더 붙이지 않는다.
        char c = before.Value;
        if (c is '(' or ',' || char.IsWhiteSpace(c)) return "";
        // 따옴표 뒤에도 붙이지 않는다.
        if (c is '"' or '\'') return "";
        return ", ";
    }
}

// ───────────────────────── 삽입 앞뒤 공백 규칙 ─────────────────────────

public static class EditorInsertPayload
{
    /// <summary>식별자를 이루는 글자 — 영문·숫자와 밑줄·달러·샵.</summary>
    public static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';

    /// <summary>두 글자가 맞닿으면 주석 기호(<c>--</c>, <c>/*</c>, <c>*/</c>)가 되는가.</summary>
    public static bool IsCommentPair(char a, char b)
    {
        if (a == '-' && b == '-') return true;
        if (a == '/' && b == '*') return true;
        if (a == '*' && b == '/') return true;
        return false;
    }

    /// <summary>설정창의 SpacingMode 값에서 모드 판정.</summary>
    /// <param name="fellBack">값이 없거나 알 수 없어 MergeGuard로 떨어졌는지</param>
    public static EditorSpacingMode ParseMode(string? s, out bool fellBack)
    {
        fellBack = false;
        // Matching is trimmed and case-insensitive, so " legacy " gives Legacy. Null, blank or
        // unknown values give MergeGuard with fellBack set.
        switch (s?.Trim().ToUpperInvariant())
        {
            case "MERGEGUARD": return EditorSpacingMode.MergeGuard;
            case "NONE": return EditorSpacingMode.None;
            case "LEGACY": return EditorSpacingMode.Legacy;
            default:
                fellBack = true;
                return EditorSpacingMode.MergeGuard;
        }
    }

    /// <summary>
    /// 삽입할 <paramref name="text"/> 앞뒤에 붙일 공백 — 텍스트 자체는 변경하지 않는다.
    /// before/after는 삽입 자리 앞뒤의 글자, prefix는 텍스트 앞에 먼저 붙는 문자열이다.
    /// </summary>
    public static (string Before, string After) Pads(
        char? before, string text, char? after, string prefix, EditorSpacingMode mode)
    {
        // Empty text gets no padding in every mode. MergeGuardPads reads text[0], so it needs at
        // least one character.
        if (string.IsNullOrEmpty(text)) return ("", "");
        return mode switch
        {
            EditorSpacingMode.None => ("", ""),
            EditorSpacingMode.Legacy => LegacyPads(before, after),
            _ => MergeGuardPads(before, text, after, prefix),
        };
    }

    static (string Before, string After) MergeGuardPads(
        char? before, string text, char? after, string prefix)
    {
        // prefix가 있으면 그 끝 글자가, 없으면 삽입 자리 앞 글자가 텍스트와 맞닿는다.
        // 식별자끼리 붙거나 맞닿아 주석 기호가 되면 앞에 공백을 둔다.
        char? a = !string.IsNullOrEmpty(prefix) ? prefix[prefix.Length - 1] : before;
        // For example, before 'x' with text "id" gives " ", and before '-' with text "-1" gives "
        // " so they don't form --.
        bool needBefore = a is char ap && ((IsWord(ap) && IsWord(text[0])) || IsCommentPair(ap, text[0]));
        // 뒤쪽은 맞닿아 주석 기호가 되는 자리만 공백을 둔다.
        bool needAfter = after is char af && IsCommentPair(text[text.Length - 1], af);
        return (needBefore ? " " : "", needAfter ? " " : "");
    }

    static (string Before, string After) LegacyPads(char? before, char? after)
    {
        // Legacy ignores text and prefix. It pads unless the neighbour is missing, whitespace or
        // one of the listed punctuation marks.
        bool needBefore = before is char b && !char.IsWhiteSpace(b) && b != '(' && b != ',' && b != '.';
        bool needAfter = after is char a && !char.IsWhiteSpace(a) && a != ')' && a != ',' && a != ';';
        return (needBefore ? " " : "", needAfter ? " " : "");
    }
}

// ───────────────────────── 삽입 하이라이트 시간 공식 ─────────────────────────

/// <summary>문자 단위 하이라이트 구간(Start, Length) — 겹쳐질 수 있으니 합병 로직에서 관리한다.</summary>
public readonly record struct HighlightSpan(int Start, int Length)
{
    public int End => Start + Length;
    /// <summary>
    /// A negative Length also counts as empty.
    /// </summary>
    public bool IsEmpty => Length <= 0;
}

public static class InsertHighlight
{
    public const int HoldMs = 700;
    public const int FadeMs = 300;
    public const int TotalMs = HoldMs + FadeMs;

    public const double DarkOpacity = 0.15;
    public const double LightOpacity = 0.12;

    /// <summary>
    /// Names are matched exactly and case-sensitively, so any other theme, including null, gets the
    /// light opacity.
    /// </summary>
    public static double OpacityFor(string themeName)
        => themeName == "Dark" || themeName == "Monokai" ? DarkOpacity : LightOpacity;

    /// <summary>0ms~HoldMs는 전부 선명한 구간, HoldMs~TotalMs는 선형으로 비우고 TotalMs 이후는 0.</summary>
    public static double FadeFactor(int elapsedMs)
    {
        // Negative elapsed times also count as fully visible.
        if (elapsedMs <= HoldMs) return 1.0;
        if (elapsedMs >= TotalMs) return 0.0;
        // For example, 850 ms gives (1000 − 850) / 300 = 0.5.
        return (TotalMs - elapsedMs) / (double)FadeMs;
    }

    /// <summary>
    /// 삽입 직후라 남아 있는 구간(current, currentVisible)과 방금 칠해진 구간(added)을 합친다.
    /// <list type="bullet">
    /// <item>added가 비어 있으면(삽입이 글자를 바꾸지 않은 경우 등) 남아 있던 구간은 그대로 두고, 남은 것이 없으면 비운다.</item>
    /// <item>currentVisible이 false이거나 current가 비어 있으면 added로 덮어쓴다 — 이전 절대 오프셋 재사용을 막는다.</item>
    /// <item>구간이 겹치거나 맞닿으면 연속된 하나의 구간으로 합친다.</item>
    /// <item>겹치지 않으면 예전 글자 위치를 새 위치로 잘못 칠하지 않도록 added만 남긴다.</item>
    /// </list>
    /// </summary>
    public static HighlightSpan Merge(HighlightSpan current, bool currentVisible, HighlightSpan added)
    {
        if (added.IsEmpty)
            return currentVisible ? current : default;
        if (!currentVisible || current.IsEmpty)
            return added;

        // Touching spans count as overlapping: current (5,5) ends at 10, added (10,2) starts
        // there, and they merge to (5,7).
        bool overlaps = added.Start <= current.End && current.Start <= added.End;
        if (!overlaps)
            return added;

        int start = Math.Min(current.Start, added.Start);
        int end = Math.Max(current.End, added.End);
        return new HighlightSpan(start, end - start);
    }
}

namespace MelraFen.Core.Grid;

/// <summary>
/// 그리드/내보내기 셀에 넣는 문자열의 <b>표시용 평탄화</b>.
/// CLOB 값 등에 들어 있는 개행·탭 때문에 행/열이 밀리지 않도록, 개행은
/// <see cref="LineBreakGlyph"/>(↵) 글리프 + 공백으로, 탭은 공백으로 치환한다.
/// 원본 DataRow 값은 변경하지 않는다 — 표시 경계에서만 쓰는 유틸이다.
/// </summary>
public static class CellTextFlattener
{
    /// <summary>줄바꿈 글리프 — U+21B5.</summary>
    public const char LineBreakGlyph = '↵';

    /// <summary>셀 최대 표시 길이 — 초대형 CLOB 방어(표시는 앞부분만, 원본 불변).</summary>
    public const int MaxDisplayChars = 512;

    /// <summary>평탄화 — null/빈 값 → 빈 문자열, 개행(CRLF/LF/CR) → " ↵ ", 탭 → " ", 최대 길이 상한.</summary>
    public static string Flatten(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Normalizing every line ending to "\n" first makes a CRLF produce one glyph, not two.
        var t = s.ReplaceLineEndings("\n");
        var sb = new System.Text.StringBuilder(t.Length + 8);
        foreach (var c in t)
        {
            if (c == '\n') sb.Append(' ').Append(LineBreakGlyph).Append(' ');
            else if (c == '\t') sb.Append(' ');
            else sb.Append(c);
        }
        // The cap applies after expansion. Each line break adds three chars ("a\nb" becomes "a ↵
        // b"), so a cut can fall inside a glyph sequence.
        if (sb.Length > MaxDisplayChars) sb.Length = MaxDisplayChars;
        return sb.ToString();
    }

    /// <summary>개행/탭 포함 여부.</summary>
    public static bool HasLineBreak(string? s) =>
        !string.IsNullOrEmpty(s) && (s.Contains('\t') || s.ReplaceLineEndings("\n").Contains('\n'));
}

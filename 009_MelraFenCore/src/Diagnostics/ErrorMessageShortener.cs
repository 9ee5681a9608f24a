/*
 * Shortens a raw database error message into an on-screen digest. It masks credentials first,
 * splits the text into lines and picks a summary line. The summary line is the first line
 * containing the vendor code, or else the first non-blank line. It trims that line to a cell
 * budget and picks one of three layouts: the summary alone, a friendly phrase plus the summary and
 * an optional suggestion, or consecutive lines from the summary onward. Widths are counted per
 * grapheme cluster, with wide characters taking two cells. The resulting ErrorDigest carries line,
 * character and mask counts.
 */
using MelraFen.Abstractions;
using MelraFen.Abstractions.Diagnostics;

namespace MelraFen.Core.Diagnostics;

/// <summary>오류 메시지를 화면에 맞게 줄여 다이제스트로 만들어요.</summary>
/// <remarks>
/// 자격증명을 가린 뒤 요약 줄부터 최대 maxLines 줄까지 보여주고, 줄당 maxCells 셀을 넘으면 문장 경계에서 잘라요.
/// </remarks>
public static class ErrorMessageShortener
{
    /// <summary>오류 다이제스트를 생성해요.</summary>
    public static ErrorDigest Shorten(DbError? error, int maxCells, int maxLines)
    {
        var raw = error?.RawMessage;
        // A null or blank message yields a placeholder digest. Its character count is zero for
        // null and the whitespace length otherwise.
        if (string.IsNullOrWhiteSpace(raw))
            return new ErrorDigest("(원인 미상)", 1, 0, raw?.Length ?? 0, false, 0);

        var (scrubbed, maskedCount) = CredentialScrubber.Scrub(raw);
        var allLines = SplitLines(scrubbed);
        int totalLines = allLines.Count;
        int totalChars = scrubbed.Length;

        int summaryIdx = FindSummaryIndex(allLines, error?.VendorCode);
        // SplitLines always returns at least one entry, so summaryIdx is always a valid index.
        var (firstLine, firstClamped) = ClampLine(allLines[summaryIdx], maxCells);

        // 친절 문구가 있으면 3줄 형식: 친절 문구 + 원본 요약 + 제안
        bool hasPhrase = !string.IsNullOrEmpty(error?.Friendly);

        List<string> resultLines;
        int shownLines;

        if (maxLines <= 1) // 단일 줄 모드: 요약 1줄만
        {
            resultLines = [firstLine];
            shownLines = 1;
        }
        else if (hasPhrase)
        {
            resultLines = [error!.Friendly!, firstLine];
            if (!string.IsNullOrEmpty(error?.Suggestion))
                resultLines.Add($"💡 {error.Suggestion}");
            // In phrase mode only the summary line counts as shown, so every other original line
            // is reported as remaining.
            shownLines = 1;
        }
        else
        {
            var remaining = totalLines - summaryIdx;
            // remaining 줄이 상한을 초과하면: 상한 안에서 '더 있음' 이 명시될 공간을 남김 (1줄이면 상한 자체로도 충분).
            bool needNotice = remaining > maxLines;
            // Example: remaining 10 and maxLines 4 gives needNotice, so 3 lines are shown and the
            // notice makes the fourth. maxLines is at least 2 here.
            int shown = Math.Min(remaining, needNotice ? Math.Max(1, maxLines - 1) : maxLines);
            resultLines = [];
            for (int k = 0; k < shown; k++)
            {
                int i = summaryIdx + k;
                resultLines.Add(k == 0 ? firstLine : ClampLine(allLines[i], maxCells).Item1);
            }
            shownLines = shown;
        }

        // This subtracts from totalLines rather than remaining, so lines above the summary also
        // count as hidden.
        int remainingLines = Math.Max(0, totalLines - shownLines);
        bool truncated = remainingLines > 0 || firstClamped;

        // Single-line mode never adds the notice, though truncated is still set. When only
        // clamping caused truncation, the notice still reports at least one more line.
        if (truncated && maxLines > 1)
            resultLines.Add(FormatMoreLinesNotice(Math.Max(1, remainingLines), totalChars));

        return new ErrorDigest(
            string.Join("\n", resultLines),
            resultLines.Count,
            totalLines,
            totalChars,
            truncated,
            maskedCount);
    }

    private static string FormatMoreLinesNotice(int moreLines, int totalChars)
        => $"⚠ 이 오류에는 {moreLines}줄이 더 있어요 (전체 {totalChars}자)";

    /// <summary>벤더 코드가 들어있는 첫 줄, 없으면 첫 비어있지 않은 줄.</summary>
    private static int FindSummaryIndex(IReadOnlyList<string> lines, string? vendorCode)
    {
        if (!string.IsNullOrEmpty(vendorCode))
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].Contains(vendorCode, StringComparison.Ordinal)) return i;
        // The vendor-code match is ordinal and the first hit wins. Without a match, the first
        // non-whitespace line is used, and an all-blank list falls back to index 0.
        for (int i = 0; i < lines.Count; i++)
            if (!string.IsNullOrWhiteSpace(lines[i])) return i;
        return 0;
    }

    internal static List<string> SplitLines(string s)
    {
        var lines = new List<string>();
        int start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            // CRLF, lone CR and lone LF each end a line. The tail is always added, so "a\n" gives
            // ["a", ""] and an empty string gives [""].
            if (s[i] == '\r')
            {
                lines.Add(s.Substring(start, i - start));
                if (i + 1 < s.Length && s[i + 1] == '\n') i++;
                start = i + 1;
            }
            else if (s[i] == '\n')
            {
                lines.Add(s.Substring(start, i - start));
                start = i + 1;
            }
        }
        lines.Add(s.Substring(start));
        return lines;
    }

    internal static int CellWidth(string s)
    {
        int w = 0;
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext()) w += IsWide((string)e.Current) ? 2 : 1;
        return w;
    }

    private static bool IsWide(string textElement)
    {
        if (textElement.Length == 0) return false;
        // A text element that starts with a surrogate pair counts as two cells regardless of its
        // code point.
        if (textElement.Length >= 2 && char.IsHighSurrogate(textElement[0])) return true; // 이모지 등
        int cp = char.ConvertToUtf32(textElement, 0);
        return (cp >= 0x1100 && cp <= 0x115F) ||   // Hangul Jamo
               (cp >= 0x2E80 && cp <= 0xA4CF) ||   // CJK 부수·심볼·가나·한자
               (cp >= 0xAC00 && cp <= 0xD7A3) ||   // 한글 음절
               (cp >= 0xF900 && cp <= 0xFAFF) ||   // CJK 확장
               (cp >= 0xFF00 && cp <= 0xFF60) ||   // 전각
               (cp >= 0xFFE0 && cp <= 0xFFE6);     // 전각 기호
    }

    private static readonly string[] SentenceBoundaries =
        [". ", "; ", " - ", "。", "、", "다.", "요."];

    private static (string Text, bool Truncated) ClampLine(string line, int maxCells)
    {
        // Fast path when the line fits, reported as not clamped.
        if (CellWidth(line) <= maxCells) return (line, false);

        // UAX#29 문자소 단위로 셀 누적 (한글 자모·조합 이모지 셀 안 터지게).
        var elements = new List<(int Index, int Len, int CumWidth)>();
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(line);
        int w = 0;
        while (e.MoveNext())
        {
            var cur = (string)e.Current;
            w += IsWide(cur) ? 2 : 1;
            elements.Add((e.ElementIndex, cur.Length, w));
        }

        int cut = 0;
        foreach (var (eIndex, eLen, cumWidth) in elements)
        {
            if (cumWidth > maxCells) break;
            // cut becomes the end index of the last whole grapheme whose cumulative width stays
            // within maxCells.
            cut = eIndex + eLen;
        }
        // If even the first grapheme overflows, for example a two-cell syllable with maxCells 1,
        // it is kept anyway so the result is never empty.
        if (cut <= 0) cut = elements.Count > 0 ? elements[0].Index + elements[0].Len : 0;

        var head = line[..cut];
        int bestEnd = -1;
        // The latest boundary end across all separators wins, and the separator stays in the text.
        // For example, "Table missing. Check na" cuts right after ". ".
        foreach (var b in SentenceBoundaries)
        {
            int i = head.LastIndexOf(b, StringComparison.Ordinal);
            if (i >= 0)
            {
                int end = i + b.Length;
                if (end > bestEnd) bestEnd = end;
            }
        }
        if (bestEnd > 0) return (line[..bestEnd], true);
        // Without a boundary the hard cut gets an ellipsis, which can push the result one cell
        // past maxCells.
        return (line[..cut] + "…", true);
    }
}

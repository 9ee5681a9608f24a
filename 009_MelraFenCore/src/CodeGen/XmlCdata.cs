using System.Text;

namespace MelraFen.Core.CodeGen;

/// <summary>
/// The shared CDATA contract for every emitter that writes SQL text into XML. Markup lines are written as they
/// are; data lines that hold an XML metacharacter are wrapped in <c>&lt;![CDATA[ … ]]&gt;</c>, and a literal
/// <c>]]&gt;</c> inside the data is split across two adjacent sections.
/// </summary>
public static class XmlCdata
{
    public const string Open = "<![CDATA[";
    public const string Close = "]]>";

    /// <summary>The style <see cref="RenderBody"/> uses when the caller names none.</summary>
    public const CdataStyle DefaultStyle = CdataStyle.Span;

    /// <summary>
    /// Strips every character that is illegal in XML 1.0 text content: the control characters other than
    /// TAB / LF / CR, the non-characters U+FFFE / U+FFFF, and lone or reversed UTF-16 surrogates. A correct
    /// high+low surrogate pair is kept.
    /// </summary>
    public static string ScrubForXmlText(string s)
        => ScrubForXmlText(s, out _);

    /// <summary>
    /// <see cref="ScrubForXmlText(string)"/> plus how many characters were removed.
    /// </summary>
    public static string ScrubForXmlText(string? s, out int removedCount)
    {
        removedCount = 0;
        if (string.IsNullOrEmpty(s))
            return string.Empty;

        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // The pair test must come before the legality test. Each surrogate half lies in
            // U+D800–U+DFFF, outside both legal ranges, so a valid pair would otherwise be
            // dropped. A low surrogate followed by a high one fails this test, and both are
            // removed.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                sb.Append(c);
                sb.Append(s[i + 1]);
                i++;                                       // the pair is legal; keep it together
                continue;
            }

            if (!IsLegalXmlChar(c))
                continue;                                  // a control char or a LONE surrogate: remove it

            sb.Append(c);
        }

        removedCount = s.Length - sb.Length;
        return sb.ToString();
    }

    /// <summary>How many characters <see cref="ScrubForXmlText(string)"/> would remove.</summary>
    public static int CountIllegalXmlChars(string s)
    {
        ScrubForXmlText(s, out int removed);
        return removed;
    }

    /// <summary>
    /// The XML 1.0 <c>Char</c> production for a single UTF-16 unit: TAB, LF, CR, U+0020–U+D7FF and U+E000–U+FFFD.
    /// </summary>
    private static bool IsLegalXmlChar(char c)
        => c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c <= 0xD7FF) || (c >= 0xE000 && c <= 0xFFFD);

    private static readonly char[] MustWrap = { '<', '>', '&' };

    /// <summary>
    /// Splits every <c>]]&gt;</c> in <paramref name="s"/> across two adjacent CDATA sections so that it never
    /// closes the enclosing section early.
    /// </summary>
    public static string SplitTerminators(string? s)
        => string.IsNullOrEmpty(s) ? string.Empty : s.Replace(Close, "]]]]><![CDATA[>");

    /// <summary>True when <paramref name="s"/> holds an XML metacharacter (<c>&lt;</c>, <c>&gt;</c> or <c>&amp;</c>).</summary>
    public static bool NeedsWrap(string? s)
        => !string.IsNullOrEmpty(s) && s.IndexOfAny(MustWrap) >= 0;

    /// <summary>
    /// Scrubs <paramref name="s"/> and, when it holds an XML metacharacter, wraps it in one CDATA section with its
    /// terminators split; otherwise returns the scrubbed text as it is.
    /// </summary>
    public static string Wrap(string? s)
    {
        var scrubbed = ScrubForXmlText(s);
        // Scrubbing runs first so removed characters can neither trigger nor hide a wrap. Text
        // holding ]]> always holds >, so it is always wrapped and split: "a]]>b" becomes
        // "<![CDATA[a]]]]><![CDATA[>b]]>".
        return NeedsWrap(scrubbed) ? Open + SplitTerminators(scrubbed) + Close : scrubbed;
    }

    /// <summary>
    /// Renders a body of markup and data lines. Markup lines are written verbatim; each run of consecutive data
    /// lines is emitted according to <paramref name="style"/>. <see cref="CdataStyle.Whole"/> falls back to
    /// <see cref="CdataStyle.Span"/> when the body holds any markup line.
    /// </summary>
    public static string RenderBody(IReadOnlyList<XmlBodyLine> lines, CdataStyle style = DefaultStyle)
    {
        var sb = new StringBuilder();
        if (lines.Count == 0)
            return string.Empty;

        bool anyMarkup = lines.Any(l => l.IsMarkup);
        // Whole applies only when every line is data; then the body is one run and becomes a
        // single section. AppendRun treats Whole and Span alike.
        var resolved = style == CdataStyle.Whole && anyMarkup ? CdataStyle.Span : style;
        int i = 0;
        while (i < lines.Count)
        {
            if (lines[i].IsMarkup)
            {
                sb.AppendLine(lines[i].Text);
                i++;
                continue;
            }

            // Collects the maximal run of data lines up to the next markup line; lines[i] is data
            // here, so i always advances.
            int start = i;
            while (i < lines.Count && !lines[i].IsMarkup)
                i++;
            var run = new List<string>(i - start);
            for (int j = start; j < i; j++)
                run.Add(lines[j].Text);
            AppendRun(sb, run, resolved);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Emits one run of consecutive data lines. Under <see cref="CdataStyle.Line"/> each line that needs it is
    /// wrapped on its own, its leading whitespace kept outside the section. Otherwise a run with no metacharacter
    /// is written as plain text, and any other run becomes one CDATA section whose open and close carry the
    /// leading whitespace of the first and last non-blank lines.
    /// </summary>
    private static void AppendRun(StringBuilder sb, List<string> run, CdataStyle style)
    {
        if (style == CdataStyle.Line)
        {
            foreach (var raw in run)
            {
                var line = ScrubForXmlText(raw);
                if (!NeedsWrap(line))
                {
                    sb.AppendLine(line);
                    continue;
                }

                var lead = Lead(line);
                // Indentation stays outside the section as plain text: "  a < b" becomes "
                // <![CDATA[a < b]]>".
                sb.AppendLine(lead + Open + SplitTerminators(line[lead.Length..]) + Close);
            }
            return;
        }

        var scrubbed = run.Select(ScrubForXmlText).ToList();
        if (!scrubbed.Any(NeedsWrap))
        {
            foreach (var line in scrubbed)
                sb.AppendLine(line);
            return;
        }

        // Blank lines are skipped when choosing the indentation placed before the open and close
        // markers.
        var live = scrubbed.Where(l => l.Trim().Length > 0).ToList();
        string open = live.Count > 0 ? Lead(live[0]) : string.Empty;
        string close = live.Count > 0 ? Lead(live[^1]) : string.Empty;

        sb.AppendLine(open + Open);
        foreach (var line in scrubbed)
            sb.AppendLine(SplitTerminators(line));
        sb.AppendLine(close + Close);
    }

    // Leading spaces and tabs only.
    private static string Lead(string s)
    {
        int n = 0;
        // Only spaces and tabs count; other whitespace stays in the wrapped content.
        while (n < s.Length && (s[n] == ' ' || s[n] == '\t'))
            n++;
        return s[..n];
    }
}

/*
 * Merges ready-made PDF parts into one specification PDF. Assemble opens every part for import,
 * asks TocFont for a contents font, works out how many contents pages the front matter needs, and
 * from that count derives each part's start page. DrawToc then fills exactly those pages, the part
 * pages are copied after them with one bookmark each, and, when a font was found, every page gets
 * a "n / total" footer. Whatever was left out, shortened or drawn with a questionable font is
 * reported through the omissions list in the returned SpecPdfAssembly.
 */
using MelraFen.Core.Report;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace MelraFen.Diagrams.Report;

/// <summary>
/// 종류별로 구운 PDF 조각들을 한 개의 명세서 PDF 로 합친다 — 앞에 표지 겸 목차 쪽을 두고, 조각마다 책갈피를 달고,
/// 모든 쪽에 쪽 번호를 적는다. 목차·쪽 번호는 한글 글꼴 파일로 그린다. 글꼴을 찾지 못했거나 다른 글꼴 설정이
/// 먼저 걸려 있으면 목차 없이 합치고(책갈피는 남는다) 그 사실을 <see cref="SpecPdfAssembly.Omissions"/> 에 적는다.
/// </summary>
public static class SpecPdfAssembler
{
    /// <summary>
    /// In points on every side. It bounds the contents text, sets how many lines fit on a page, and
    /// half of it lifts the footer off the page edge.
    /// </summary>
    private const double Margin = 48;
    /// <summary>
    /// Each contents line and the footer take this many points, so changing it changes the contents
    /// page count computed in Assemble.
    /// </summary>
    private const double LineHeight = 18;
    private const string Ellipsis = "…";

    /// <summary>문서에 ERD 그림이 있으면 「ERD 는 이 PDF 안에 없다」는 표지 줄, 없으면 <c>null</c>.</summary>
    public static string? ErdNotIncludedCoverLine(SpecDocument doc, SpecPdfLabels? labels)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // Null labels fall back to the default label set.
        return doc.Figures.Any(f => f.Kind == SpecFigureKind.Erd) ? (labels ?? new SpecPdfLabels()).ErdNotIncluded : null;
    }

    public static SpecPdfAssembly Assemble(SpecPdfRequest request, string filePath)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var labels = request.Labels ?? new SpecPdfLabels();
        var omissions = new List<SpecNote>();

        // Every part is opened before anything is drawn, so that its PageCount is known when the
        // contents page numbers are computed.
        var parts = request.Parts.Select(p => (Part: p, Doc: PdfReader.Open(p.PdfPath, PdfDocumentOpenMode.Import))).ToList();
        try
        {
            // A null font means no contents pages and no footers; the bookmarks are still added.
            var fontFile = TocFont(request, labels, omissions);
            var output = new PdfDocument();
            output.Info.Title = request.Title;

            // The table of contents needs its own page count before the start pages can be known.
            XFont? body = null, head = null;
            var tocLines = new List<string>();
            var tocPages = 0;
            if (fontFile is not null)
            {
                var family = PdfFontResolver.Instance.Register(fontFile);
                body = new XFont(family, 10, XFontStyleEx.Regular);
                head = new XFont(family, 16, XFontStyleEx.Bold);
                // Lines per contents page. For portrait A4: (842 - 96) / 18 = 41.4, truncated to
                // 41.
                var perPage = (int)((PageHeight(request) - Margin * 2) / LineHeight);
                // Counts the title and a blank line, the cover lines, a blank line and the
                // contents heading, then one line per part. This must match the list DrawToc
                // builds. For example, 3 cover lines and 40 parts give 47 lines, and (47 + 40) /
                // 41 = 2 pages.
                var lineCount = 2 + request.CoverLines.Count + 2 + parts.Count;
                tocPages = Math.Max(1, (lineCount + perPage - 1) / perPage);
            }

            var toc = new List<SpecPdfTocEntry>();
            // Start pages are 1-based and follow the contents pages. With one contents page and
            // parts of 3 and 5 pages, the parts start on pages 2 and 5.
            var next = tocPages + 1;
            foreach (var (part, doc) in parts)
            {
                toc.Add(new SpecPdfTocEntry(part.Title, next));
                next += doc.PageCount;
            }

            // DrawToc appends its pages to output before any part page is added, which is what
            // puts the contents at the front.
            if (body is not null && head is not null)
                tocLines = DrawToc(output, request, labels, toc, tocPages, body, head, omissions);

            // Parts follow the contents pages; each gets a bookmark at its first page.
            foreach (var (entry, (part, doc)) in toc.Zip(parts))
            {
                for (var i = 0; i < doc.PageCount; i++)
                {
                    var page = output.AddPage(doc.Pages[i]);
                    // The bookmark points at the copied first page in output, not at the page in
                    // the source part.
                    if (i == 0) output.Outlines.Add(part.Title, page, true);
                }
            }
            // Inserting at index 0 puts the contents bookmark first in the outline, even though it
            // is added after the part bookmarks.
            if (tocPages > 0) output.Outlines.Insert(0, new PdfOutline(labels.Toc, output.Pages[0], true));
            // With no parts and no font, this still gives the saved file one blank page.
            if (output.PageCount == 0) NewPage(output, request);

            if (body is not null)
            {
                var total = output.PageCount;
                for (var i = 0; i < total; i++)
                {
                    var page = output.Pages[i];
                    // Append mode draws the footer on top of the page's existing content.
                    using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                    // The total includes the contents pages, so numbering matches the start pages
                    // printed in the contents.
                    gfx.DrawString($"{i + 1} / {total}", body, XBrushes.Gray,
                        new XRect(0, page.Height.Point - Margin / 2 - LineHeight, page.Width.Point, LineHeight), XStringFormats.Center);
                }
            }

            var pageCount = output.PageCount;
            output.Save(filePath);
            // The font path is reported as an empty string when no contents were drawn.
            return new SpecPdfAssembly(pageCount, tocPages, toc, tocLines, fontFile ?? string.Empty,
                new FileInfo(filePath).Length, omissions);
        }
        finally
        {
            // Parts are disposed whether saving succeeds or throws.
            foreach (var (_, doc) in parts) doc.Dispose();
        }
    }

    /// <summary>
    /// 목차 글꼴 파일 — 요청의 후보, 앱이 담은 글꼴, 이 PC 에 설치된 한글 글꼴 순서. 못 쓰면 <c>null</c> 과 사유.
    /// </summary>
    private static string? TocFont(SpecPdfRequest request, SpecPdfLabels labels, List<SpecNote> omissions)
    {
        // If another resolver is already installed in PDFsharp, the family registered here would
        // not go through this resolver, so the contents are skipped and the reason is noted.
        if (!PdfFontResolver.EnsureInstalled())
        {
            omissions.Add(new SpecNote(labels.Toc, labels.ResolverTaken, "GlobalFontSettings.FontResolver"));
            return null;
        }
        // The first request candidate that exists on disk wins. Otherwise the resolver's fallback
        // search is used, starting from Noto Sans KR.
        var file = (request.FontCandidates ?? Array.Empty<string>()).FirstOrDefault(File.Exists)
                   ?? PdfFontResolver.Instance.FindFile("Noto Sans KR");
        // The fallback order ends in Latin fonts; those cannot draw Hangul contents pages.
        var coverage = file is null ? null : TrueTypeCoverage.Read(file);
        // '목' serves as a sample Hangul character. A Latin fallback, or a file whose cmap cannot
        // be read, fails here.
        if (file is null || coverage is null || !coverage.Contains('목'))
        {
            omissions.Add(new SpecNote(labels.Toc, labels.NoTocFont, ReportFonts.AppFontsFolder));
            return null;
        }

        var name = Path.GetFileName(file);
        // These two notes only flag the font; it is still used.
        if (!ReportFonts.IsAllowedEmbeddedFont(Path.GetFileNameWithoutExtension(file)))
            omissions.Add(new SpecNote(labels.Toc, labels.RightsReview, name));
        if (!ReportFonts.IsBundledFontPath(file))
            omissions.Add(new SpecNote(labels.Toc, string.Format(labels.InstalledFontNotBundled, name), file));

        // Only text that appears on the contents pages is checked: title, heading, cover lines and
        // part titles.
        var text = request.Title + labels.Toc + string.Concat(request.CoverLines) + string.Concat(request.Parts.Select(p => p.Title));
        // Whitespace, control characters and surrogates are skipped, because coverage holds only
        // BMP characters. Each missing character is listed once.
        var missing = text.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c) && !char.IsSurrogate(c) && !coverage.Contains(c))
            .Distinct().ToArray();
        if (missing.Length > 0)
            omissions.Add(new SpecNote(labels.Toc, string.Format(labels.MissingGlyphs, new string(missing)), name));
        return file;
    }

    private static List<string> DrawToc(PdfDocument output, SpecPdfRequest request, SpecPdfLabels labels,
        IReadOnlyList<SpecPdfTocEntry> toc, int tocPages, XFont body, XFont head, List<SpecNote> omissions)
    {
        // The order and count here must stay in step with lineCount in Assemble. Lines beyond the
        // reserved pages are dropped by the break below.
        var lines = new List<(string Text, XFont Font, string? Page)> { (request.Title, head, null), (string.Empty, body, null) };
        lines.AddRange(request.CoverLines.Select(l => (l, body, (string?)null)));
        lines.Add((string.Empty, body, null));
        lines.Add((labels.Toc, head, null));
        lines.AddRange(toc.Select(e => (e.Title, body, (string?)e.StartPage.ToString(System.Globalization.CultureInfo.InvariantCulture))));

        var drawn = new List<string>();
        var shortened = false;
        PdfPage? page = null;
        XGraphics? gfx = null;
        var y = 0.0;
        try
        {
            foreach (var (text, font, pageNo) in lines)
            {
                // A page is started for the first line, and whenever the next line would cross the
                // bottom margin.
                if (gfx is null || y + LineHeight > page!.Height.Point - Margin)
                {
                    // Never adds more than tocPages pages, since the part start pages were already
                    // computed from that number. Lines that do not fit are simply not drawn or
                    // returned.
                    if (output.PageCount >= tocPages) break;
                    gfx?.Dispose();
                    page = NewPage(output, request);
                    gfx = XGraphics.FromPdfPage(page);
                    y = Margin;
                }
                // Entries carrying a page number lose 48 points on the right for that number,
                // which is drawn right-aligned in the full width.
                var width = page!.Width.Point - Margin * 2 - (pageNo is null ? 0 : 48);
                var fitted = Fit(gfx, text, font, width);
                shortened |= fitted != text;
                gfx.DrawString(fitted, font, XBrushes.Black, new XRect(Margin, y, width, LineHeight), XStringFormats.CenterLeft);
                if (pageNo is not null)
                    gfx.DrawString(pageNo, font, XBrushes.Black, new XRect(Margin, y, page.Width.Point - Margin * 2, LineHeight), XStringFormats.CenterRight);
                // The returned list records only non-empty drawn text, with "·" and the page
                // number appended to part entries.
                if (fitted.Length > 0) drawn.Add(pageNo is null ? fitted : fitted + " · " + pageNo);
                y += LineHeight;
            }
        }
        finally
        {
            gfx?.Dispose();
        }
        if (shortened) omissions.Add(new SpecNote(labels.Toc, labels.TitleShortened, null));
        return drawn;
    }

    /// <summary>칸에 들어가도록 뒤를 줄이고 「…」을 붙인다.</summary>
    private static string Fit(XGraphics gfx, string text, XFont font, double width)
    {
        // Text that already fits is returned as is; null comes back as an empty string.
        if (string.IsNullOrEmpty(text) || gfx.MeasureString(text, font).Width <= width) return text ?? string.Empty;
        var cut = text;
        while (cut.Length > 1 && gfx.MeasureString(cut + Ellipsis, font).Width > width) cut = cut[..^1];
        return cut + Ellipsis;
    }

    private static PdfPage NewPage(PdfDocument output, SpecPdfRequest request)
    {
        var page = output.AddPage();
        page.Size = PageSize.A4;
        if (request.Landscape) page.Orientation = PageOrientation.Landscape;
        return page;
    }

    /// <summary>
    /// A4 in points is 595 × 842; landscape makes 595 the height. This must match the orientation
    /// NewPage sets.
    /// </summary>
    private static double PageHeight(SpecPdfRequest request) => request.Landscape ? 595 : 842;
}

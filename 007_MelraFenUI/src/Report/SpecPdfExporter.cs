/*
 * Exports a SpecDocument to a single PDF by rendering it to HTML, printing each entry separately
 * to PDF in a hidden WebView2, and assembling the pieces with a cover and table of contents.
 * Everything runs on the UI thread. The full HTML is written first and kept as a fallback, and
 * font notes are computed from its visible text. Each piece is then loaded through a virtual host
 * mapped over the font root, waited on until its fonts load, and printed. After assembly the work
 * folder is deleted, and font notes from before and after baking are added to the result's
 * omissions.
 */
using MelraFen.Core.Report;
using MelraFen.Diagrams.Report;
using MelraFen.UI.Themes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Windows;

namespace MelraFen.UI.Report;

/// <summary>
/// 종류별 HTML(<see cref="SpecHtmlRenderer"/>)을 WebView2 로 PDF 에 굽고(<see cref="SpecPdfAssembler"/>),
/// 목차·책갈피를 얹어 한 개의 PDF 로 합치는 구현.
/// </summary>
public sealed class SpecPdfExporter : ISpecExporter
{
    public SpecPdfExporter(Window? owner, SpecHtmlOptions? htmlOptions = null, SpecPdfLabels? pdfLabels = null)
    {
        _owner = owner;
        _html = htmlOptions ?? new SpecHtmlOptions();
        // 글꼴은 가상 호스트의 /fonts/ 에서 읽는다.
        _html = _html with { FontBaseUrl = "/fonts/" };
        _pdfLabels = pdfLabels ?? new SpecPdfLabels();
    }

    private readonly Window? _owner;
    private readonly SpecHtmlOptions _html;
    private readonly SpecPdfLabels _pdfLabels;

    /// <summary>글꼴 뿌리를 가리키는 가상 호스트 이름.</summary>
    const string PageHost = "report-pdf.soldalor.local";

    /// <summary>문서 하나를 여는 데 기다리는 최대 시간.</summary>
    static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(30);

    /// <inheritdoc />
    public SpecExportFormat Format => SpecExportFormat.Pdf;
    /// <inheritdoc />
    public string FileExtension => ".pdf";
    /// <summary>
    /// ExportAsync enforces this itself by throwing on a non-STA thread and, when an owner exists,
    /// by checking the owner's dispatcher.
    /// </summary>
    public bool RequiresUiThread => true;

    /// <inheritdoc />
    public async Task<SpecExportResult> ExportAsync(
        SpecDocument doc,
        string filePath,
        IProgress<SpecExportProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            throw new InvalidOperationException("PDF 내보내기는 UI 스레드에서 불러야 합니다 (WebView2).");

        // VerifyAccess throws unless this is the owner's own dispatcher thread; the STA check
        // alone would pass on any STA thread.
        _owner?.Dispatcher.VerifyAccess();

        // 작업 폴더는 글꼴 뿌리 아래에 두어 가상 호스트의 글꼴 주소가 모두 실제 파일을 가리키게 한다.
        var work = ReportPdfFontCheck.NewWorkFolder("pdf");
        // The full HTML is named after the target file and stays in the work folder when the
        // export fails, which is the path the failure message reports.
        var fullHtml = Path.Combine(work, Path.GetFileNameWithoutExtension(filePath) + ".html");
        var fullText = SpecHtmlRenderer.Render(doc, _html);
        await File.WriteAllTextAsync(fullHtml, fullText, new System.Text.UTF8Encoding(false), ct);

        var labels = _html.Labels ?? new SpecHtmlLabels();
        var pieces = Pieces(doc, labels);
        // With three entries plus notes, pieces holds 4 items and total is 5: progress reports 0
        // to 3 for the pieces, 4 for the table of contents and 5 at the end.
        var total = pieces.Count + 1; // 종류별 + 합치기
        // 글꼴 판정의 기준 글자 — 화면에 보이는 글자만(굽히기 전).
        var fontNotes = ReportPdfFontCheck.NotesBeforeBake(ReportPdfFontCheck.VisibleText(fullText));

        Window? host = null;
        WebView2? web = null;
        try
        {
            (host, web) = await CreateHostAsync();

            var parts = new List<SpecPdfPart>(pieces.Count);
            for (var i = 0; i < pieces.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (title, piece) = pieces[i];
                progress?.Report(new SpecExportProgress(i, total, title));

                // Zero-padded indexes keep the part files unique, e.g. part_0003.html and
                // part_0003.pdf for the fourth piece.
                var html = Path.Combine(work, $"part_{i:0000}.html");
                var pdf = Path.Combine(work, $"part_{i:0000}.pdf");
                await File.WriteAllTextAsync(html, SpecHtmlRenderer.Render(piece, _html), new System.Text.UTF8Encoding(false), ct);

                await BakeAsync(web!, html, pdf);
                parts.Add(new SpecPdfPart(title, pdf));
            }

            ct.ThrowIfCancellationRequested();
            progress?.Report(new SpecExportProgress(pieces.Count, total, _pdfLabels.Toc));

            var cover = new List<string>(CoverLines(doc, labels, _pdfLabels));
            // The same before-bake notes also go into the omissions further down.
            cover.AddRange(fontNotes.Select(n => "※ " + n)); // 글꼴 주의는 표지에도 적는다
            var request = new SpecPdfRequest(doc.Title, cover, parts, _html.Landscape, _pdfLabels);
            // Assemble writes the final file at filePath, and the after-bake font check reads
            // those bytes back from disk.
            var assembly = SpecPdfAssembler.Assemble(request, filePath);

            progress?.Report(new SpecExportProgress(total, total, Path.GetFileName(filePath)));
            // 굽힌 PDF 가 정본이다 — 임시 조각은 남기지 않는다.
            DeleteWorkFolder(work);

            // 판정은 정본 PDF 를 읽어 해 본다.
            var omissions = assembly.Omissions.ToList();
            foreach (var note in fontNotes.Concat(ReportPdfFontCheck.NotesAfterBake(await File.ReadAllBytesAsync(filePath, ct))))
                omissions.Add(new SpecNote(L.T("Report_Pdf_FontItem", "PDF 글꼴"), note, "Resources\\fonts"));

            return new SpecExportResult(true, assembly.Bytes, null, omissions);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a failed result; any other
            // exception becomes a failed result that names the saved HTML.
            throw;
        }
        catch (Exception ex)
        {
            return new SpecExportResult(false, 0, L.F("Report_Pdf_Failed", "PDF 를 만들지 못했습니다: {0} · HTML 은 저장됐습니다: {1}", ex.Message, fullHtml), Array.Empty<SpecNote>());
        }
        finally
        {
            web?.Dispose();
            host?.Close();
        }
    }

    /// <summary>종류별 피스 + 마지막에 '주의'(문제가 있었으면).</summary>
    static List<(string Title, SpecDocument Doc)> Pieces(SpecDocument doc, SpecHtmlLabels labels)
    {
        // Each entry becomes its own document with its notes cleared, so notes appear only in a
        // trailing piece titled with their count, e.g. "Notices (2)". With no entries and no
        // notes, the list is empty.
        var list = new List<(string, SpecDocument)>();
        foreach (var e in doc.Entries)
            list.Add((e.Name.ToString(), doc with { Entries = new[] { e }, Notes = Array.Empty<SpecNote>() }));

        if (doc.Notes.Count > 0)
            list.Add(($"{labels.Notices} ({doc.Notes.Count})", doc with { Entries = Array.Empty<SpecEntry>() }));

        return list;
    }

    /// <summary>표지의 짧은 요약 줄 — 목차 옆(같은 쪽)에 놓여 짧아야 한다.</summary>
    static IReadOnlyList<string> CoverLines(SpecDocument doc, SpecHtmlLabels labels, SpecPdfLabels pdfLabels)
    {
        // A fixed pattern and the invariant culture make the cover timestamp independent of the UI
        // culture.
        var list = new List<string>
        {
            $"{labels.GeneratedAt}: {doc.GeneratedAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}",
        };
        if (!string.IsNullOrWhiteSpace(doc.ConnectionLabel)) list.Add($"{labels.Connection}: {doc.ConnectionLabel}");

        list.Add($"{doc.Provider} · {doc.ToolName} {doc.ToolVersion}");

        // ERD 가 빠졌으면 그 사실을 표지에 적는다.
        var erdLine = SpecPdfAssembler.ErdNotIncludedCoverLine(doc, pdfLabels);
        if (erdLine is not null) list.Add(erdLine);
        return list;
    }

    /// <summary>굽을 때 쓰는 보이지 않는 WPF 창과 WebView2.</summary>
    async Task<(Window Host, WebView2 Web)> CreateHostAsync()
    {
        // A 1×1, fully transparent window placed off-screen at -32000 stays out of sight but still
        // gives the WebView2 a real window to live in.
        var host = new Window
        {
            Width = 1, Height = 1, Left = -32000, Top = -32000, ShowInTaskbar = false,
            WindowStyle = WindowStyle.None, ShowActivated = false, AllowsTransparency = true, Opacity = 0,
        };
        // The owner is set only once it is loaded, because WPF throws when a window is given an
        // owner that has not been shown yet.
        if (_owner is { IsLoaded: true })
            host.Owner = _owner;

        // 창을 띄운 뒤에 WebView2 를 준비한다.
        var web = new WebView2();
        host.Content = web;
        host.Show();
        var environment = await Helpers.WebView2Env.GetAsync();
        await web.EnsureCoreWebView2Async(environment);
        ReportPdfFontCheck.MapFontsHost(web.CoreWebView2, PageHost);

        return (host, web);
    }

    /// <summary>문서 하나를 굽는다.</summary>
    async Task BakeAsync(WebView2 web, string htmlPath, string pdfPath)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the
        // NavigationCompleted event handler.
        var done = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<CoreWebView2NavigationCompletedEventArgs> onCompleted = (_, e) => done.TrySetResult(e);
        web.CoreWebView2.NavigationCompleted += onCompleted;
        // handler 해제는 시간 제한보다 바깥에 둔다 — 남은 핸들러가 이후 굽기마다 누적되지 않게.
        try
        {
            web.CoreWebView2.Navigate(ReportPdfFontCheck.PageUrl(PageHost, htmlPath));
            // On timeout the navigation is not stopped; removing the handler in finally keeps a
            // late completion from reaching a later bake's task.
            var completed = await Task.WhenAny(done.Task, Task.Delay(NavigationTimeout));
            if (completed != done.Task)
                throw new InvalidOperationException($"문서를 {NavigationTimeout.TotalSeconds:0}초 안에 열지 못했습니다: {htmlPath}");
            if (!done.Task.Result.IsSuccess)
                throw new InvalidOperationException($"문서를 열지 못했습니다 ({done.Task.Result.WebErrorStatus}): {htmlPath}");
        }
        finally
        {
            web.CoreWebView2.NavigationCompleted -= onCompleted;
        }

        // 글꼴이 적용된 뒤에만 굽는다 — 안 그러면 폴백 글꼴로 측정된다.
        await ReportPdfFontCheck.WaitForFontsAsync(web.CoreWebView2);

        var settings = web.CoreWebView2.Environment.CreatePrintSettings();
        settings.Orientation = _html.Landscape
            ? CoreWebView2PrintOrientation.Landscape
            : CoreWebView2PrintOrientation.Portrait;
        // 8.27 × 11.69 inches is A4; the margins are in inches too, with a wider bottom margin.
        settings.PageWidth = 8.27;
        settings.PageHeight = 11.69;
        settings.MarginTop = 0.55;
        settings.MarginLeft = settings.MarginRight = 0.55;
        settings.MarginBottom = 0.75;
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        settings.ScaleFactor = 1.0;

        var ok = await web.CoreWebView2.PrintToPdfAsync(pdfPath, settings);
        // A true result alone is not enough; a missing or empty file also fails the piece, and
        // this aborts the whole export through the catch in ExportAsync.
        if (!ok || !File.Exists(pdfPath) || new FileInfo(pdfPath).Length == 0)
            throw new InvalidOperationException("WebView2 가 PDF 를 굽지 못했습니다: " + Path.GetFileName(htmlPath));
    }

    /// <summary>
    /// 정본 PDF 가 만들어진 뒤의 작업 폴더 정리. 지우지 못해도 PDF 성공은 바꾸지 않는다.
    /// </summary>
    static void DeleteWorkFolder(string work)
    {
        try
        {
            // An IOException, such as from a file still held open, leaves the folder behind
            // without failing the export.
            Directory.Delete(work, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

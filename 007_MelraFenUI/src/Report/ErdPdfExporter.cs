using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using MelraFen.Diagrams.Report;
using MelraFen.UI.Helpers;
using MelraFen.UI.Themes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace MelraFen.UI.Report;

/// <summary>
/// ERD 를 PDF 한 건으로 굽는 단계.
///
/// PDF 는 WebView2 의 인쇄로 굽는다.
///
/// <para><b>쪽 크기는 그림 크기다.</b> ERD 는 화면에서 보려는 그림이라, 쪽을 용지 규격에 욱여넣지
/// 않는다. 한 장에 맞으면 그림 크기 한 장으로, 맞지 않으면 조각으로 나눈다 —
/// <see cref="MelraFen.Diagrams.Report.ErdExportPlan.PlanPdf"/>.</para>
///
/// <para>구운 조각은 <b>PDF 로 다시 열어</b> 쪽 수와 쪽 크기를 재고, 그림이 쪽에 다 들어가지 않았으면
/// 저장하지 않는다. 합친 파일도 다시 열어 쪽 수를 센다.</para>
/// </summary>
public static class ErdPdfExporter
{
    private const string PageHost = "erd-pdf.soldalor.local";
    /// <summary>굽는 문서의 여백 (인치).</summary>
    private const double MarginInch = 0.2;
    /// <summary>
    /// 그림이 쪽 안에 다 들어가도록 쪽 크기에 더하는 여유 (인치).
    /// </summary>
    private const double SlackInch = 0.1;

    /// <summary>
    /// 그림 한 장을 PDF 한 파일로 굽는다 — 쪽 하나에 맞으면 그것이 결과고, 아니면 조각들을 차례대로 합친다.
    /// </summary>
    public static async Task<ErdFileResult> ExportAsync(Window? owner, string svg, int width, int height,
        string pdfPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(svg) || !svg.Contains("<svg", StringComparison.OrdinalIgnoreCase))
            return ErdFileResult.Fail(L.T("Report_Erd_Pdf_NoSvg", "구울 그림(SVG)이 없습니다. 먼저 ERD 를 그리세요."));
        if (width <= 0 || height <= 0)
            return ErdFileResult.Fail(L.F("Report_Erd_Pdf_NoSize", "그림 크기를 모릅니다 ({0} × {1}). 먼저 ERD 를 그리세요.", width, height));
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            return ErdFileResult.Fail(L.T("Report_Erd_Pdf_NotUiThread", "PDF 굽기는 화면 스레드에서만 할 수 있습니다 (WebView2)."));

        string work = ReportPdfFontCheck.NewWorkFolder("erd_pdf");
        var tp = ErdExportPlan.PlanPdf(width, height);
        double tileW = (double)width / tp.Columns, tileH = (double)height / tp.Rows;
        double pw = tileW / 96d + SlackInch + 0.4, ph = tileH / 96d + SlackInch + 0.4;
        double nw = tileW * 72d / 96d, nh = tileH * 72d / 96d;

        Window? host = null;
        WebView2? web = null;
        try
        {
            host = new Window { Width = 1, Height = 1, Left = -32000, Top = -32000, ShowInTaskbar = false,
                WindowStyle = WindowStyle.None, ShowActivated = false, AllowsTransparency = true, Opacity = 0 };
            if (owner != null && owner.IsLoaded) host.Owner = owner;
            web = new WebView2();
            host.Content = web;
            host.Show();

            await web.EnsureCoreWebView2Async(await WebView2Env.GetAsync());
            ReportPdfFontCheck.MapFontsHost(web.CoreWebView2, PageHost);

            // 조각마다 한 문서 — 그림을 조각 좌표만큼 당겨 잘라 굽는다.
            var tiles = new List<string>();
            for (int tr = 0; tr < tp.Rows; tr++)
                for (int tc = 0; tc < tp.Columns; tc++)
                {
                    ct.ThrowIfCancellationRequested();
                    string html = Path.Combine(work, $"erd_pdf_{tr}_{tc}.html");
                    string baked = Path.Combine(work, $"erd_{tr}_{tc}.pdf");
                    await File.WriteAllTextAsync(html, TilePage(svg, width, height, tileW, tileH, tc * tileW, tr * tileH), new UTF8Encoding(false), ct);
                    var nav = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                    EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = (s, e) => nav.TrySetResult(e);
                    web.CoreWebView2.NavigationCompleted += handler;
                    try
                    {
                        web.CoreWebView2.Navigate(ReportPdfFontCheck.PageUrl(PageHost, html));
                        var first = await Task.WhenAny(nav.Task, Task.Delay(NavigationTimeout, ct));
                        ct.ThrowIfCancellationRequested();
                        if (first != nav.Task || !nav.Task.Result.IsSuccess)
                            return ErdFileResult.Fail(L.T("Report_Erd_Pdf_OpenFailed", "PDF 로 구울 그림 문서를 열지 못했습니다."));
                    }
                    finally { web.CoreWebView2.NavigationCompleted -= handler; }

                    if (!long.TryParse(await web.CoreWebView2.ExecuteScriptAsync(
                            "(function(){var s=document.querySelector('svg');if(!s)return 0;var r=s.getBoundingClientRect();return Math.round(r.width*r.height);})()"),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out long area) || area <= 0)
                        return ErdFileResult.Fail(L.T("Report_Erd_Pdf_EmptyPage", "PDF 로 구울 문서에 그림이 보이지 않습니다 — 빈 쪽을 굽지 않았습니다."));
                    await ReportPdfFontCheck.WaitForFontsAsync(web.CoreWebView2, ct);

                    // 쪽 크기 = 조각 크기 + 여유 (용지 규격에 맞추지 않는다).
                    var printSettings = web.CoreWebView2.Environment.CreatePrintSettings();
                    printSettings.Orientation = CoreWebView2PrintOrientation.Portrait;
                    printSettings.PageWidth = pw; printSettings.PageHeight = ph;
                    printSettings.MarginTop = MarginInch; printSettings.MarginBottom = MarginInch;
                    printSettings.MarginLeft = MarginInch; printSettings.MarginRight = MarginInch;
                    printSettings.ShouldPrintBackgrounds = true;
                    printSettings.ShouldPrintHeaderAndFooter = false;
                    printSettings.ScaleFactor = 1;

                    bool baked2 = await web.CoreWebView2.PrintToPdfAsync(baked, printSettings);
                    ct.ThrowIfCancellationRequested();
                    if (!baked2 || !File.Exists(baked) || new FileInfo(baked).Length == 0)
                        return ErdFileResult.Fail(L.T("Report_Erd_Pdf_BakeFailed", "WebView2 가 PDF 를 굽지 못했습니다."));

                    // 그림이 쪽 안에 들어갔는지를 잰다 — 잘렸으면 저장하지 않는다.
                    int made;
                    double madeW, madeH;
                    using (var got = PdfReader.Open(baked, PdfDocumentOpenMode.Import))
                    {
                        made = got.PageCount;
                        madeW = made > 0 ? got.Pages[0].Width.Point : 0;
                        madeH = made > 0 ? got.Pages[0].Height.Point : 0;
                    }
                    if (made != 1 || madeW + 1 < nw || madeH + 1 < nh)
                        return ErdFileResult.Fail(L.F("Report_Erd_Pdf_Clipped",
                            "PDF 한 쪽에 그림을 원래 크기로 담지 못했습니다 (쪽 {0}장 · 쪽 {1:0} × {2:0}pt · 그림 {3:0} × {4:0}pt). 줄이거나 잘라서 저장하지 않았습니다 — SVG 나 PNG 로 내보내십시오.",
                            made, madeW, madeH, nw, nh));
                    tiles.Add(baked);
                }

            // 조각을 행·열 순서대로 한 파일에.
            using var combined = new PdfDocument();
            foreach (string mp in tiles)
                using (var one = PdfReader.Open(mp, PdfDocumentOpenMode.Import))
                    combined.AddPage(one.Pages[0]);

            // *.part 를 쓰고 다시 세어 본 다음 제자리로 옮긴다.
            string part = pdfPath + ".part";
            string? dir = Path.GetDirectoryName(Path.GetFullPath(pdfPath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            try
            {
                combined.Save(part);
                int got;
                using (var reopened = PdfReader.Open(part, PdfDocumentOpenMode.Import))
                    got = reopened.PageCount;
                if (got != tp.PageCount || tp.PageCount == 0)
                {
                    if (File.Exists(part)) File.Delete(part);
                    throw new InvalidOperationException($"저장한 PDF 를 다시 열어 센 쪽 수가 {got} 입니다 — 기대 {tp.PageCount}.");
                }
                File.Move(part, pdfPath, false);
            }
            catch
            {
                if (File.Exists(part)) File.Delete(part);
                throw;
            }
            long length = new FileInfo(pdfPath).Length;
            var notes = new List<string>();
            notes.Add(L.F("Report_Erd_Pdf_PageSize", "PDF 쪽 크기는 그림 크기입니다: {0:0.0} × {1:0.0} 인치 (용지 규격에 맞추지 않았습니다).", pw, ph));
            if (tp.Split) notes.Add(L.F("Report_Erd_Pdf_Split", "그림이 한 쪽에 담기에 너무 커서 {0}쪽으로 나눴습니다.", tp.PageCount));
            notes.AddRange(ReportPdfFontCheck.NotesBeforeBake(ReportPdfFontCheck.VisibleText(svg)));
            byte[] combinedBytes = await File.ReadAllBytesAsync(pdfPath, ct);
            notes.AddRange(ReportPdfFontCheck.NotesAfterBake(combinedBytes));
            return new ErdFileResult(true, length, null, notes);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or ArgumentException or COMException)
        {
            return ErdFileResult.Fail(L.F("Report_Erd_Pdf_Failed", "PDF 를 만들지 못했습니다: {0}", ex.Message));
        }
        finally
        {
            web?.Dispose();
            host?.Close();
            try { Directory.Delete(work, true); } catch (IOException) { }
        }
    }

    private static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// 그림을 그대로 가진 쪽 한 개의 문서 — 잘라 붙이기의 조각이다.
    ///
    /// 문서 자체에 폭 제한을 두지 않는다. <c>#inner</c> 를 조각 좌표만큼 당겨 두고,
    /// <c>#clip</c> 이 조각 폭·높이만 한 창문으로 잘라 낸다.
    /// </summary>
    private static string TilePage(string svg, int drawingWidthPx, int drawingHeightPx, double tileWidthPx, double tileHeightPx, double offsetX, double offsetY)
    {
        var c = CultureInfo.InvariantCulture;
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/>");
        html.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; img-src data:; font-src 'self'\"/>");
        html.Append("<style>").Append(ReportFonts.FontFaceCss("/fonts/")); // SVG 의 글자가 이 글꼴을 부른다.
        html.Append("html,body{margin:0;padding:0;background:#ffffff;overflow:hidden}");
        // #inner 는 조각 좌표만큼 당겨 두고, #clip 가 조각 폭/높이로 잘라 낸다.
        html.Append($"#clip{{width:{tileWidthPx.ToString("0.###", c)}px;height:{tileHeightPx.ToString("0.###", c)}px;overflow:hidden;position:relative}}");
        html.Append($"#inner{{position:absolute;left:{(-offsetX).ToString("0.###", c)}px;top:{(-offsetY).ToString("0.###", c)}px;width:{drawingWidthPx.ToString(c)}px;height:{drawingHeightPx.ToString(c)}px}}");
        html.Append("#inner svg{display:block;max-width:none !important;width:100%;height:100%}");
        html.Append("</style>");
        html.Append("</head><body>");
        html.Append("<div id=\"clip\"><div id=\"inner\">").Append(svg).Append("</div></div>");
        html.Append("</body></html>");
        return html.ToString();
    }
}

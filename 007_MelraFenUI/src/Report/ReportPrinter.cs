/*
 * Prints a report already loaded in a WebView2 by handing a WPF print dialog and a WebView2 print
 * job to ReportPrintCoordinator.RunAsync, which drives them. The dialog adapter turns the user's
 * choices into a ReportPrintChoice, or returns null when the dialog is dismissed. The job adapter
 * turns that choice into WebView2 print settings and maps the print status to a ReportPrintResult.
 */
using System.Windows;
using System.Windows.Controls;

using MelraFen.Core.Report;
using MelraFen.UI.Themes;

using Microsoft.Web.WebView2.Core;

namespace MelraFen.UI.Report;

/// <summary>
/// Windows 프린터로 보고서를 보내는 GUI 어댑터.
/// </summary>
public static class ReportPrinter
{
    public static Task<ReportPrintResult> PrintAsync(CoreWebView2 webview, Window? owner, CancellationToken ct = default)
    {
        // The webview is checked here because the job adapter stores it without any check of its
        // own.
        ArgumentNullException.ThrowIfNull(webview);
        return ReportPrintCoordinator.RunAsync(new PrintDialogAdapter(owner), new WebView2PrintJob(webview), ct);
    }

    private sealed class PrintDialogAdapter : IReportPrintDialog
    {
        private readonly Window? _owner;
        public PrintDialogAdapter(Window? owner) => _owner = owner;

        public ReportPrintChoice? Ask()
        {
            var choice = new PrintDialog();

            // Page range entry is switched on only when an owner window was given.
            if (_owner is not null)
                choice.UserPageRangeEnabled = true;

            if (choice.ShowDialog() != true)
                return null;

            var printer = choice.PrintQueue?.FullName ?? string.Empty;
            var copies = choice.PrintTicket?.CopyCount;
            // A missing or non-positive copy count from the ticket falls back to one, so a ticket
            // with CopyCount 0 still prints a single copy.
            var count = copies.HasValue && copies.Value > 0 ? copies.Value : 1;
            // A page range picked in the dialog is handed on to the print job.
            var pages = choice.PageRangeSelection == PageRangeSelection.UserPages
                ? $"{choice.PageRange.PageFrom}-{choice.PageRange.PageTo}"
                : null;
            return new ReportPrintChoice(printer, count, pages);
        }
    }

    private sealed class WebView2PrintJob : IReportPrintJob
    {
        private readonly CoreWebView2 _webview;

        public WebView2PrintJob(CoreWebView2 webview) => _webview = webview;

        public async Task<ReportPrintResult> PrintAsync(ReportPrintChoice choice, CancellationToken ct)
        {
            var settings = _webview.Environment.CreatePrintSettings();

            // A blank printer name leaves the printer already set in the new settings unchanged.
            if (!string.IsNullOrWhiteSpace(choice.PrinterName))
                settings.PrinterName = choice.PrinterName;

            settings.Copies = choice.Copies;
            if (choice.PageRanges is not null)
                settings.PageRanges = choice.PageRanges;

            // Cancellation is checked only before the job is sent; once PrintAsync has started,
            // the token is not observed.
            ct.ThrowIfCancellationRequested();

            var status = await _webview.PrintAsync(settings).ConfigureAwait(true);

            // Only Succeeded counts as success; PrinterUnavailable gets its own message, and every
            // other status falls into the generic failure message.
            return status switch
            {
                CoreWebView2PrintStatus.Succeeded => ReportPrintResult.Succeeded,
                CoreWebView2PrintStatus.PrinterUnavailable => ReportPrintResult.Failed(L.T(
                    "Report_Print_PrinterUnavailable",
                    "고른 프린터로 보내지 못했습니다 — 프린터를 찾지 못했거나 꺼져 있거나 오류 상태입니다. Windows 설정에서 프린터를 확인하거나 PDF 로 내보내 다른 PC 에서 인쇄하십시오.")),
                _ => ReportPrintResult.Failed(L.T(
                    "Report_Print_OtherError",
                    "인쇄를 끝내지 못했습니다. 다른 인쇄가 진행 중이거나 프린터 설정이 맞지 않을 수 있습니다. 잠시 뒤 다시 하거나 PDF 로 내보내십시오.")),
            };
        }
    }
}

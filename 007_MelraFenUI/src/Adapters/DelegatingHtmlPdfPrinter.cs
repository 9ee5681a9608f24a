/*
 * Implements the HTML print and PDF export port by forwarding each call, with its arguments and
 * cancellation token unchanged, to one of two functions supplied at construction. What the
 * returned bool means comes entirely from the supplied export function.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.UI.Ports;

namespace MelraFen.UI.Adapters;

/// <summary>
/// Adapter that delegates to delegates.
/// </summary>
public sealed class DelegatingHtmlPdfPrinter : IHtmlPdfPrinter
{
    private readonly Func<string, CancellationToken, Task> _print;
    private readonly Func<string, string, CancellationToken, Task<bool>> _exportPdf;

    public DelegatingHtmlPdfPrinter(
        Func<string, CancellationToken, Task> print,
        Func<string, string, CancellationToken, Task<bool>> exportPdf)
    {
        // Both functions are required, so a null one fails construction rather than the first
        // print or export call.
        _print = print ?? throw new ArgumentNullException(nameof(print));
        _exportPdf = exportPdf ?? throw new ArgumentNullException(nameof(exportPdf));
    }

    public Task PrintAsync(string html, CancellationToken cancellationToken = default) =>
        _print(html, cancellationToken);

    public Task<bool> ExportPdfAsync(
        string html,
        string destinationPath,
        CancellationToken cancellationToken = default) =>
        _exportPdf(html, destinationPath, cancellationToken);
}

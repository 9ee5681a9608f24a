/*
 * Ensures that the help HTML for a language exists and returns its URL on the virtual host. Calls
 * for the same normalized language are serialized by one semaphore per language, and the build
 * itself runs on the WPF UI thread.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Threading;

namespace MelraFen.UI.Help;

public static class HelpPdfService
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _locks =
        new();

    public static async Task<string> EnsurePdfUrlAsync(
        string lang,
        CancellationToken ct = default)
    {
        var code = HelpPdfPaths.Normalize(lang);
        var gate = _locks.GetOrAdd(code, _ => new SemaphoreSlim(1, 1));

        await gate.WaitAsync(ct).ConfigureAwait(true);
        try
        {
            ct.ThrowIfCancellationRequested();
            await RunOnUiAsync(() => HelpPdfBuilder.EnsureHtmlAsync(code, ct))
                .ConfigureAwait(true);

            return HelpPdfPaths.HtmlUrl(code);
        }
        finally
        {
            gate.Release();
        }
    }

    public static Task<string> EnsureCurrentPdfUrlAsync(CancellationToken ct = default)
    {
        var lang = MelraFen.UI.Themes.LocalizationManager.Current;
        return EnsurePdfUrlAsync(lang, ct);
    }

    private static async Task RunOnUiAsync(Func<Task> action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            await action().ConfigureAwait(true);
            return;
        }

        // InvokeAsync on a Func<Task> produces a task of a task; Unwrap makes the await cover the
        // whole asynchronous build rather than only its start.
        await dispatcher.InvokeAsync(action, DispatcherPriority.Normal).Task
            .Unwrap()
            .ConfigureAwait(true);
    }
}

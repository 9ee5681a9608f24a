using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MelraFen.Diagrams;
using MelraFen.Diagrams.Erd;
using MelraFen.Diagrams.Export;
using MelraFen.Diagrams.Report;
using MelraFen.UI.Helpers;
using MelraFen.UI.Report;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

/// <summary>
/// 보고서 ERD 탭의 미리보기 — WebView2 한 칸에 Mermaid 껍데기(DiagramHtmlShell + ErdReportViewer)를 띄워 그림을 그리고,
/// 그 그림에서 SVG·PNG 를 꺼낸다. 원래 이름으로 못 그리면 영문 별칭으로 한 번 더 그린다.
/// </summary>
public sealed class ErdRenderHost : IAsyncDisposable
{
    /// <summary>How long one draw may take before it is given up as timed out.</summary>
    private static readonly TimeSpan RenderWindow = TimeSpan.FromSeconds(60);

    private readonly WebView2 _web;
    private readonly ErdRenderWait _wait = new(RenderWindow, TimeSpan.FromMilliseconds(100));
    private bool _disposed;

    private ErdRenderHost(WebView2 web) => _web = web;

    /// <summary>Size and node count of the last finished draw; null before the first one.</summary>
    public ErdRenderStat? LastStat { get; private set; }

    /// <summary>
    /// Initialises the control's WebView2 and maps the bundled mermaid.min.js host. Throws when the
    /// WebView2 runtime is missing or cannot start.
    /// </summary>
    public static async Task<ErdRenderHost> AttachAsync(WebView2 web)
    {
        ArgumentNullException.ThrowIfNull(web);
        await web.EnsureCoreWebView2Async(await WebView2Env.GetAsync());
        if (web.CoreWebView2 is null)
            throw new InvalidOperationException(L.T("Report_Erd_WebViewNotReady", "WebView2 를 준비하지 못했습니다."));
        web.CoreWebView2.SetVirtualHostNameToFolderMapping(
            DiagramHtmlShell.VirtualHost, AppDomain.CurrentDomain.BaseDirectory, CoreWebView2HostResourceAccessKind.Allow);
        return new ErdRenderHost(web);
    }

    /// <summary>
    /// Draws the model. The original names are tried first; when that draw fails or shows nothing,
    /// the ASCII-alias form is drawn and the first failure is kept in <see cref="ErdDrawResult.FirstError"/>.
    /// </summary>
    public async Task<ErdDrawResult> DrawAsync(ErdModel model, bool dark, DiagramLabels labels,
        CancellationToken ct, bool showColumns = true)
    {
        ArgumentNullException.ThrowIfNull(model);
        ObjectDisposedException.ThrowIf(_disposed, this);
        string? firstError = null;
        ErdDrawResult? last = null;
        foreach (var style in new[] { ErdIdentifierStyle.Original, ErdIdentifierStyle.AsciiAlias })
        {
            ct.ThrowIfCancellationRequested();
            var emitted = new ErdMermaidEmitter().Emit(model, new ErdEmitOptions(
                DarkTheme: dark, IdentifierStyle: style, ShowAttributes: showColumns));
            var html = ErdReportViewer.WithScrollAndZoom(DiagramHtmlShell.Build(emitted.Text, dark, labels), labels);
            await NavigateAsync(html, ct);
            var stat = await WaitForRenderAsync(ct);
            LastStat = stat;
            last = new ErdDrawResult(stat, emitted, style, firstError);
            if (stat.Ok && stat.Nodes > 0) return last;
            firstError ??= stat.Error ?? "?";
        }
        return last! with { FirstError = firstError };
    }

    /// <summary>The drawn picture as SVG markup; empty when nothing is drawn.</summary>
    public async Task<string> GetSvgAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ct.ThrowIfCancellationRequested();
        return await ScriptStringAsync("window.__getSvg ? window.__getSvg() : ''");
    }

    /// <summary>
    /// The drawn picture rasterised at <paramref name="scale"/>. A raster beyond the portable PNG
    /// limits is refused with <see cref="ErdPngResult.SuggestLowerScale"/> set.
    /// </summary>
    public async Task<ErdPngResult> GetPngAsync(double scale, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (LastStat is not { Ok: true } stat)
            return new ErdPngResult(null, 0, 0, L.T("Report_Erd_NoPreview", "미리보기 그림이 없어 만들 수 없습니다. 먼저 ERD 를 그리세요."), false);

        var plan = ErdExportPlan.PlanPng(stat.Width, stat.Height, scale);
        if (!plan.WithinLimit)
            return new ErdPngResult(null, (int)Math.Round(plan.Width), (int)Math.Round(plan.Height),
                L.F("Report_Erd_Png_TooLarge", "그림이 너무 커서 PNG 로 만들 수 없습니다 ({0} × {1} px).",
                    Math.Round(plan.Width), Math.Round(plan.Height)), true);

        var factor = double.IsFinite(scale) && scale > 0 ? scale : 1.0;
        await _web.CoreWebView2.ExecuteScriptAsync(
            "window.__startPng(" + factor.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");

        // Image decoding in the page is asynchronous, so the result is collected by polling.
        var result = await _wait.RunAsync<(string State, string Data)>(async token =>
        {
            var json = await ScriptStringAsync("window.__pollPng ? window.__pollPng() : ''");
            var state = "error";
            var data = "no png";
            if (!string.IsNullOrEmpty(json))
            {
                using var doc = JsonDocument.Parse(json);
                state = doc.RootElement.GetProperty("state").GetString() ?? "error";
                data = doc.RootElement.GetProperty("data").GetString() ?? string.Empty;
            }
            return new ErdPoll<(string, string)>(state == "done", state == "error", (state, data));
        }, null, ct);

        if (result.Outcome != ErdWaitOutcome.Ready)
        {
            var why = result.Outcome == ErdWaitOutcome.Failed
                ? result.Last.Data
                : L.T("Report_Erd_Png_TimedOut", "PNG 를 만드는 데 시간이 너무 걸려 멈췄습니다.");
            return new ErdPngResult(null, 0, 0, why, result.Outcome != ErdWaitOutcome.Failed);
        }

        var data = result.Last.Data;
        var comma = data.IndexOf(',');
        byte[] bytes;
        try { bytes = Convert.FromBase64String(comma >= 0 ? data[(comma + 1)..] : data); }
        catch (FormatException ex) { return new ErdPngResult(null, 0, 0, ex.Message, false); }
        return new ErdPngResult(bytes, (int)Math.Round(stat.Width * factor), (int)Math.Round(stat.Height * factor), null, false);
    }

    public ValueTask DisposeAsync()
    {
        // The WebView2 control belongs to the window; the host only stops using it.
        _disposed = true;
        return ValueTask.CompletedTask;
    }

    private async Task NavigateAsync(string html, CancellationToken ct)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? s, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
        _web.CoreWebView2.NavigationCompleted += Handler;
        try
        {
            using var reg = ct.Register(() => done.TrySetCanceled(ct));
            _web.NavigateToString(html);
            await done.Task;
        }
        finally
        {
            _web.CoreWebView2.NavigationCompleted -= Handler;
        }
    }

    /// <summary>
    /// Waits for the shell's window.__last to turn 'ok' or 'error:…', then reads its stat. A draw
    /// that does not finish within the window is reported as not drawn.
    /// </summary>
    private async Task<ErdRenderStat> WaitForRenderAsync(CancellationToken ct)
    {
        var result = await _wait.RunAsync<string>(async token =>
        {
            var last = await ScriptStringAsync("window.__last || ''");
            return new ErdPoll<string>(last == "ok", last.StartsWith("error", StringComparison.Ordinal), last);
        }, null, ct);

        if (result.Outcome == ErdWaitOutcome.TimedOut || result.Outcome == ErdWaitOutcome.Stopped)
            return new ErdRenderStat(false, 0, 0, 0, L.T("Report_Erd_RenderTimedOut", "그림을 그리는 데 시간이 너무 걸려 멈췄습니다."));

        var json = await ScriptStringAsync("window.__stat ? window.__stat() : ''");
        if (string.IsNullOrEmpty(json))
            return new ErdRenderStat(false, 0, 0, 0, result.Last.StartsWith("error:", StringComparison.Ordinal) ? result.Last[6..] : result.Last);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var err = root.TryGetProperty("err", out var e) ? e.GetString() : null;
        return new ErdRenderStat(
            root.GetProperty("ok").GetBoolean(),
            root.GetProperty("nodes").GetInt32(),
            root.GetProperty("w").GetInt32(),
            root.GetProperty("h").GetInt32(),
            string.IsNullOrEmpty(err) ? null : err);
    }

    /// <summary>ExecuteScriptAsync returns JSON, so a JS string comes back quoted and is decoded once.</summary>
    private async Task<string> ScriptStringAsync(string script)
    {
        var raw = await _web.CoreWebView2.ExecuteScriptAsync(script);
        if (string.IsNullOrEmpty(raw) || raw == "null") return string.Empty;
        return JsonSerializer.Deserialize<string>(raw) ?? string.Empty;
    }
}

using System.IO;
using System.Windows;
using MelraFen.UI.Helpers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MelraFen.UI.Views;

/// <summary>
/// 저장해 둔 미니 스펙 HTML 을 앱 안의 WebView2 로 열어 A4 세로 PDF 로 굽는다.
/// 실패하면 예외를 던진다 — 호출한 쪽이 남은 HTML 원본 위치와 함께 알린다.
/// </summary>
public static class MiniSpecPdfExporter
{
    /// <summary>문서 하나를 여는 데 기다리는 최대 시간.</summary>
    private static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(30);

    public static async Task PrintAsync(Window? owner, string url, string pdfPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        ArgumentException.ThrowIfNullOrWhiteSpace(pdfPath);
        owner?.Dispatcher.VerifyAccess();

        // WebView2 needs a live HWND, so a 1×1, off-screen, fully transparent window hosts it.
        var host = new Window
        {
            Width = 1, Height = 1, Left = -32000, Top = -32000, ShowInTaskbar = false,
            WindowStyle = WindowStyle.None, ShowActivated = false, AllowsTransparency = true, Opacity = 0,
        };
        if (owner is { IsLoaded: true }) host.Owner = owner;
        var web = new WebView2();
        host.Content = web;
        try
        {
            host.Show();
            await web.EnsureCoreWebView2Async(await WebView2Env.GetAsync());
            // 미리보기 창과 같은 가상 호스트 — 저장한 HTML 과 앱 폴더의 자원을 같은 주소로 읽는다.
            MiniSpecPaths.EnsureFolder();
            web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                MiniSpecPaths.VirtualHost, MiniSpecPaths.Folder, CoreWebView2HostResourceAccessKind.Allow);
            web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "MelraFen.local", AppDomain.CurrentDomain.BaseDirectory, CoreWebView2HostResourceAccessKind.Allow);

            var done = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<CoreWebView2NavigationCompletedEventArgs> onCompleted = (_, e) => done.TrySetResult(e);
            web.CoreWebView2.NavigationCompleted += onCompleted;
            try
            {
                web.CoreWebView2.Navigate(url);
                var completed = await Task.WhenAny(done.Task, Task.Delay(NavigationTimeout));
                if (completed != done.Task)
                    throw new InvalidOperationException($"문서를 {NavigationTimeout.TotalSeconds:0}초 안에 열지 못했습니다: {url}");
                if (!done.Task.Result.IsSuccess)
                    throw new InvalidOperationException($"문서를 열지 못했습니다 ({done.Task.Result.WebErrorStatus}): {url}");
            }
            finally
            {
                web.CoreWebView2.NavigationCompleted -= onCompleted;
            }

            // A4 세로(인치), 배경색 포함, 머리글·바닥글 없음.
            var settings = web.CoreWebView2.Environment.CreatePrintSettings();
            settings.Orientation = CoreWebView2PrintOrientation.Portrait;
            settings.PageWidth = 8.27;
            settings.PageHeight = 11.69;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            settings.ScaleFactor = 1.0;

            var dir = Path.GetDirectoryName(pdfPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var ok = await web.CoreWebView2.PrintToPdfAsync(pdfPath, settings);
            // A false result, a missing file or an empty file all count as a failed print.
            if (!ok || !File.Exists(pdfPath) || new FileInfo(pdfPath).Length == 0)
                throw new InvalidOperationException("WebView2 가 PDF 를 굽지 못했습니다: " + Path.GetFileName(pdfPath));
        }
        finally
        {
            web.Dispose();
            host.Close();
        }
    }
}

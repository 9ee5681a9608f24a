/*
 * Builds and shows a schema ERD. Generate fetches tables, optionally narrowed by the filter text,
 * and all foreign keys from the metadata service, turns them into Mermaid text and then an HTML
 * page, and shows that page in an embedded WebView2. WebView2 starts up asynchronously from the
 * constructor, so a page made before it is ready is held and shown once startup finishes. The last
 * Mermaid text is kept for the copy button.
 */
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;
using MelraFen.UI.Helpers;

namespace MelraFen.UI.Views;

/// <summary>스키마 ERD 캔버스 창 (Mermaid 다이어그램).</summary>
public partial class SchemaCanvasWindow : Window
{
    private readonly ISchemaMetadataService _meta;
    private readonly SchemaCanvasService _canvas = new();

    /// <summary>
    /// Set only after the WebView2 core finishes starting. Until then, each generated page goes to
    /// _pendingHtml, and a newer page overwrites an older one.
    /// </summary>
    private bool _webViewReady;
    private string? _pendingHtml;
    private string _mermaidContent = string.Empty;

    public SchemaCanvasWindow(ISchemaMetadataService meta)
    {
        InitializeComponent();
        _meta = meta;
        // Runs fire-and-forget. Any startup exception is caught inside, so the window still opens.
        _ = InitWebViewAsync();
    }

    private async Task InitWebViewAsync()
    {
        try
        {
            // If this throws, _webViewReady stays false, so later pages are only stored in
            // _pendingHtml and never navigated to.
            await ErdView.EnsureCoreWebView2Async(await WebView2Env.GetAsync());
            _webViewReady = true;
            ErdView.CoreWebView2.Settings.IsWebMessageEnabled = false;
            // Clears the held page after showing it, so it is shown only once.
            if (_pendingHtml is not null) { ErdView.NavigateToString(_pendingHtml); _pendingHtml = null; }
        }
        catch { /* WebView2 Runtime 없으면 graceful skip */ }
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "스키마 조회 중...";
        EmptyHint.Visibility = Visibility.Collapsed;
        // Disables the whole window while the queries run, which blocks a second click until the
        // finally block re-enables it.
        IsEnabled = false;
        try
        {
            var filter = FilterBox.Text.Trim();
            // A non-empty filter is wrapped in % on both sides, so "ord" becomes "%ord%". Blank
            // input passes null.
            var tables = await _meta.GetTablesAsync(string.IsNullOrEmpty(filter) ? null : $"%{filter}%");
            var fks    = await _meta.GetForeignKeysAsync();

            TableList.ItemsSource = tables.Select(t => t.TableName).ToList();
            TableCountText.Text   = $"{tables.Count}개 테이블";

            // Stored before navigation, so Copy works even while the WebView is not ready.
            _mermaidContent = _canvas.GenerateMermaidErd(tables, fks);
            var html = _canvas.GenerateHtml(_mermaidContent, "Schema ERD");

            if (_webViewReady) ErdView.NavigateToString(html);
            else _pendingHtml = html;

            StatusText.Text = $"ERD 생성 완료 — 테이블 {tables.Count}개, FK {fks.Count}개";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"오류: {ex.Message}";
            EmptyHint.Visibility = Visibility.Visible;
        }
        finally { IsEnabled = true; }
    }

    private void CopyMermaid_Click(object sender, RoutedEventArgs e)
    {
        // Empty until the first successful Generate, so the copy does nothing before then.
        if (!string.IsNullOrEmpty(_mermaidContent))
            System.Windows.Clipboard.SetText(_mermaidContent);
    }

    private void TableList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TableList.SelectedItem is string name)
            StatusText.Text = $"선택: {name}";
    }
}

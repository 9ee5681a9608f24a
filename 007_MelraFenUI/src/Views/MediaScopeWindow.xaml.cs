/*
 * Browses BLOB columns of a table the user names. LoadList_Click lists records by owner, table,
 * key column and BLOB column. Selecting a row fetches that record's bytes by its key value and
 * previews them. The text boxes are read again at selection time, so editing them after listing
 * changes what the fetch queries. The tutorial is shown on load and again whenever the shared
 * tutorial state changes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class MediaScopeWindow : Window
{
    private readonly IMediaScopeService _svc;
    private readonly IOracleSession     _session;

    public MediaScopeWindow(IMediaScopeService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
        // 튜토리얼이 창을 가리지 않도록 Loaded 시점에 시작
        Loaded += (_, _) =>
        {
            Tutorial.TutorialController.Instance.Show(this, "media-scope");
            // The handler is added to a shared singleton once per window and removed when the
            // window closes.
            Tutorial.TutorialState.Instance.OnChanged -= OnTutorialStateChanged;
            Tutorial.TutorialState.Instance.OnChanged +=
                OnTutorialStateChanged;
        };
        Closed += (_, _) => Tutorial.TutorialState.Instance.OnChanged -= OnTutorialStateChanged;
    }

    private void OnTutorialStateChanged(object? sender, EventArgs e)
    {
        Tutorial.TutorialController.Instance.Show(this, "media-scope");
    }

    private async void LoadList_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Text = "조회 중...";
            var records = await _svc.GetBlobListAsync(
                TxtOwner.Text.Trim(), TxtTable.Text.Trim(),
                TxtPkCol.Text.Trim(), TxtBlobCol.Text.Trim(), _session);
            BlobGrid.ItemsSource = records;
            StatusText.Text = $"{records.Count}개 BLOB 레코드";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void BlobGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // If the selection is cleared or the item is not a record, the current preview stays as it
        // is.
        if (BlobGrid.SelectedItem is not BlobRecord rec) return;
        try
        {
            StatusText.Text = "BLOB 로드 중...";
            var data = await _svc.GetBlobAsync(
                TxtOwner.Text.Trim(), TxtTable.Text.Trim(),
                TxtPkCol.Text.Trim(), rec.PkValue,
                TxtBlobCol.Text.Trim(), _session);
            ShowPreview(data, rec.MimeType);
            StatusText.Text = $"{rec.SizeBytes / 1024} KB — {rec.MimeType}";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    /// <summary>
    /// Images are decoded into the image preview, and every other MIME type gets a text summary.
    /// PDF sizes use integer division, so a 1,500-byte PDF reads as 1 KB.
    /// </summary>
    private void ShowPreview(byte[] data, string mimeType)
    {
        // Both previews are hidden first, so only the one chosen below becomes visible.
        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewText.Visibility = Visibility.Collapsed;
        if (mimeType.StartsWith("image/"))
        {
            // If decoding fails, the preview falls back to a text line giving the byte count.
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.StreamSource = new MemoryStream(data);
                // OnLoad decodes the whole image during EndInit, so the bitmap does not go on
                // reading the memory stream afterwards.
                img.CacheOption  = BitmapCacheOption.OnLoad;
                img.EndInit();
                PreviewImage.Source     = img;
                PreviewImage.Visibility = Visibility.Visible;
            }
            catch { ShowTextPreview($"[이미지 렌더링 실패 — {data.Length} bytes]"); }
        }
        else if (mimeType == "application/pdf")
            ShowTextPreview($"[PDF 파일 — {data.Length / 1024} KB]\n외부 뷰어로 열려면 저장 후 확인하세요.");
        else
            ShowTextPreview($"[바이너리 파일 — {data.Length} bytes]\nMIME: {mimeType}");
    }

    private void ShowTextPreview(string text)
    {
        PreviewText.Text       = text;
        PreviewText.Visibility = Visibility.Visible;
    }
}

/*
 * Takes an owner name, asks the orphan-hunter service for orphan records in that schema over the
 * injected session, and shows the result rows in a grid with a count in the status line. The copy
 * button works only on a row the user has selected from a finished scan, putting that row's check
 * SQL on the clipboard.
 */
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class OrphanHunterWindow : Window
{
    private readonly IOrphanHunterService _svc;
    private readonly IOracleSession _session;

    public OrphanHunterWindow(IOrphanHunterService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed and upper-cased before use, so " hr " is sent as "HR".
        var owner = OwnerBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner)) { StatusText.Text = "Owner를 입력하세요."; return; }
        StatusText.Text                = "탐지 중...";
        // The finally block resets the indeterminate progress bar, so it stops on success and on
        // error alike.
        ScanProgress.IsIndeterminate   = true;
        // The old rows are dropped before the await, so results from an earlier owner are not
        // shown under the new scan's status.
        ResultGrid.ItemsSource         = null;
        try
        {
            var results = await _svc.FindOrphansAsync(owner, _session);
            ResultGrid.ItemsSource = results;
            StatusText.Text = results.Count > 0
                ? $"고아 레코드 발견: {results.Count}개 FK 관계"
                : "고아 레코드 없음";
        }
        catch (System.Exception ex) { StatusText.Text = "오류: " + ex.Message; }
        finally { ScanProgress.IsIndeterminate = false; }
    }

    private void CopyCheckSql_Click(object sender, RoutedEventArgs e)
    {
        if (ResultGrid.SelectedItem is OrphanResult r)
        {
            System.Windows.Clipboard.SetText(r.CheckSql);
            StatusText.Text = "체크 SQL이 클립보드에 복사되었습니다.";
        }
        else StatusText.Text = "행을 먼저 선택하세요.";
    }
}

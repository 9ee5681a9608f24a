/*
 * Window that loads AWR snapshots from an Oracle session through the viewer service, then uses the
 * loaded list to bound the Top SQL and text report requests. The snapshot load must run first,
 * because both later handlers read _snapshots and refuse to run with fewer than two entries. Each
 * handler reports progress and errors in StatusText.
 */
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class AWRViewerWindow : Window
{
    private readonly IAWRViewerService _svc;
    private readonly IOracleSession _session;
    /// <summary>
    /// Starts empty so the Count guards in the other handlers work before any load; each successful
    /// load replaces it whole.
    /// </summary>
    private IReadOnlyList<AwrSnapshot> _snapshots = Array.Empty<AwrSnapshot>();

    public AWRViewerWindow(IAWRViewerService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc = svc;
        _session = session;
    }

    private async void LoadSnapshots_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "스냅샷 조회 중...";
        try
        {
            var snaps = await _svc.GetSnapshotsAsync(20, _session);
            _snapshots = snaps;
            SnapshotGrid.ItemsSource = _snapshots;
            StatusText.Text = $"{_snapshots.Count}개 스냅샷";
        }
        catch (Exception ex)
        {
            StatusText.Text = "오류: " + ex.Message;
            // Errors whose message contains the ORA- prefix get an extra hint about DBA_HIST
            // privileges or Diagnostics Pack licensing; other errors show only the message.
            if (ex.Message.Contains("ORA-"))
                StatusText.Text += "\n→ DBA_HIST 권한 또는 Diagnostics Pack 라이선스 부족 가능성 — DBA에게 권한 요청하세요.";
        }
    }

    private async void LoadTopSql_Click(object sender, RoutedEventArgs e)
    {
        if (_snapshots.Count < 2) { StatusText.Text = "스냅샷을 먼저 조회하세요."; return; }
        // Non-numeric input falls back to 20, so "abc" gives 20; any integer, including 0 or a
        // negative one, is passed on as typed.
        var topN = int.TryParse(TopNBox.Text, out var n) ? n : 20;
        // The range spans the whole loaded list, taking the first item as newest and the last as
        // oldest, so it depends on the service returning snapshots newest first.
        var latest = _snapshots[0];
        var oldest = _snapshots[^1];
        StatusText.Text = "Top SQL 조회 중...";
        try
        {
            var sqls = await _svc.GetTopSqlBetweenSnapshotsAsync(oldest.SnapId, latest.SnapId, topN, _session);
            TopSqlGrid.ItemsSource = sqls;
            StatusText.Text = $"Top {sqls.Count}개 SQL";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void GenerateReport_Click(object sender, RoutedEventArgs e)
    {
        if (_snapshots.Count < 2) { StatusText.Text = "스냅샷을 먼저 조회하세요."; return; }
        var latest = _snapshots[0];
        var oldest = _snapshots[^1];
        StatusText.Text = "리포트 생성 중...";
        try
        {
            ReportBox.Text = await _svc.GenerateTextReportAsync(oldest.SnapId, latest.SnapId, _session);
            StatusText.Text = "리포트 생성 완료";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) { }
}

/*
 * Manages optimizer statistics for an Oracle schema and one of its tables through the statistics
 * service over a shared session. Load shows the schema summary and, if a table is named, that
 * table's figures. Gather, Lock and Unlock each ask the user to confirm, make one service call,
 * then reload both the table figures and the summary through RefreshAsync. Owner and table names
 * are trimmed and upper-cased before any call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

// 통계 매니저 창
public partial class StatManagerWindow : Window
{
    private readonly IStatManagerService _svc;
    /// <summary>
    /// The creator supplies the session and this window passes it to every service call, but never
    /// opens or closes it.
    /// </summary>
    private readonly IOracleSession      _session;

    public StatManagerWindow(IStatManagerService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        // Input such as " scott " becomes "SCOTT"; only the owner is required here, and the table
        // may stay empty.
        var owner = OwnerBox.Text.Trim().ToUpper();
        var table = TableBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner)) { StatusText.Text = "스키마를 입력하세요."; return; }

        StatusText.Text = "조회 중...";
        try
        {
            var summary = await _svc.GetSchemaSummaryAsync(owner, _session);
            SummaryGrid.ItemsSource = summary;

            // With no table named, the stat panel keeps whatever it showed before.
            if (!string.IsNullOrEmpty(table))
            {
                var stat = await _svc.GetTableStatsAsync(owner, table, _session);
                UpdateStatPanel(stat);
            }
            StatusText.Text = $"조회 완료 — {summary.Count}개 테이블";
        }
        catch (Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
    }

    private async void Gather_Click(object sender, RoutedEventArgs e)
    {
        var owner = OwnerBox.Text.Trim().ToUpper();
        var table = TableBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(table))
        { StatusText.Text = "스키마와 테이블명을 입력하세요."; return; }

        // Check lock state before gathering
        try
        {
            // A locked table stops here with a warning and nothing is gathered, so the
            // confirmation below is reached only when the table is unlocked or the lookup threw.
            var currentStat = await _svc.GetTableStatsAsync(owner, table, _session);
            if (currentStat.IsLocked)
            {
                MessageBox.Show(this,
                    $"{owner}.{table} 의 통계가 잠금 상태입니다.\n수집하려면 먼저 [잠금 해제]를 실행하세요.",
                    "통계 잠금", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        catch { /* if lock check fails, still let user try */ }

        // Only a Yes answer continues; No or closing the dialog ends the handler without calling
        // the service.
        if (MessageBox.Show(this,
            $"{owner}.{table} 통계를 수집하시겠습니까?\n\n⚠ 통계 수집 후 실행계획이 변동될 수 있습니다.\n핵심 SQL의 실행계획을 사전에 확인하고, 수집 후 회귀를 모니터링하세요.",
            "통계 수집 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        StatusText.Text = "통계 수집 중...";
        try
        {
            await _svc.GatherTableStatsAsync(owner, table, _session);
            // Refresh runs only after a successful gather, so if the refresh throws, the status
            // shows an error even though the gather itself completed.
            await RefreshAsync(owner, table);
            StatusText.Text = "통계 수집 완료 — 주요 SQL 실행계획 회귀를 확인하세요.";
        }
        catch (Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
    }

    /// <summary>
    /// Follows the same steps as Gather without the lock pre-check: confirm, lock, then refresh.
    /// </summary>
    private async void Lock_Click(object sender, RoutedEventArgs e)
    {
        var owner = OwnerBox.Text.Trim().ToUpper();
        var table = TableBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(table))
        { StatusText.Text = "스키마와 테이블명을 입력하세요."; return; }

        if (MessageBox.Show(this,
            $"통계 잠금은 Oracle 자동 통계 수집을 막습니다.\n\n{owner}.{table} 통계를 잠그시겠습니까?",
            "통계 잠금", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        StatusText.Text = "잠금 중...";
        try
        {
            await _svc.LockTableStatsAsync(owner, table, _session);
            await RefreshAsync(owner, table);
            StatusText.Text = "통계 잠금 완료";
        }
        catch (Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
    }

    /// <summary>
    /// Gather_Click refuses a table whose IsLocked is true, so this unlock must run before that
    /// table can be gathered.
    /// </summary>
    private async void Unlock_Click(object sender, RoutedEventArgs e)
    {
        var owner = OwnerBox.Text.Trim().ToUpper();
        var table = TableBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(table))
        { StatusText.Text = "스키마와 테이블명을 입력하세요."; return; }

        if (MessageBox.Show(this,
            $"{owner}.{table} 통계 잠금을 해제하시겠습니까?",
            "통계 잠금 해제", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        StatusText.Text = "잠금 해제 중...";
        try
        {
            await _svc.UnlockTableStatsAsync(owner, table, _session);
            await RefreshAsync(owner, table);
            StatusText.Text = "통계 잠금 해제 완료";
        }
        catch (Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
    }

    /// <summary>
    /// Shows one table's figures; figures that were never gathered show as "-".
    /// </summary>
    private void UpdateStatPanel(TableStatInfo stat)
    {
        // N0 adds group separators and drops decimals, so 1234567 shows as 1,234,567 under an
        // en-US culture.
        NumRowsText.Text      = stat.NumRows?.ToString("N0") ?? "-";
        BlocksText.Text       = stat.Blocks?.ToString("N0") ?? "-";
        AvgRowLenText.Text    = stat.AvgRowLen?.ToString("N0") ?? "-";
        LastAnalyzedText.Text = stat.LastAnalyzed?.ToString("yyyy-MM-dd HH:mm:ss") ?? "통계 미수집";
        IsLockedText.Text     = stat.IsLocked ? "잠금" : "잠금 아님";
    }

    /// <summary>
    /// Reads the table figures first, then the schema summary, one after the other on the same
    /// session; an exception from either call reaches the calling handler's catch.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshAsync(string owner, string table)
    {
        var stat = await _svc.GetTableStatsAsync(owner, table, _session);
        UpdateStatPanel(stat);
        var summary = await _svc.GetSchemaSummaryAsync(owner, _session);
        SummaryGrid.ItemsSource = summary;
    }
}

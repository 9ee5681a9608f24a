/*
 * Loads the execution-plan history for a SQL ID and compares two chosen snapshots. LoadHistory
 * keeps the snapshots in _history and binds the grid to a projection built from them in the same
 * order, so a grid row index is also an index into _history; Compare relies on that. Compare shows
 * the later snapshot's steps in the plan grid and the service's change summary in a text box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class PlanDiffWindow : Window
{
    private readonly IPlanDiffService _svc;
    private readonly IOracleSession _session;
    /// <summary>
    /// Starts empty rather than null and is replaced as a whole on each successful load.
    /// </summary>
    private IReadOnlyList<ExecutionPlanSnapshot> _history = Array.Empty<ExecutionPlanSnapshot>();

    public PlanDiffWindow(IPlanDiffService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc = svc;
        _session = session;
    }

    private async void LoadHistory_Click(object sender, RoutedEventArgs e)
    {
        var sqlId = SqlIdBox.Text.Trim();
        if (string.IsNullOrEmpty(sqlId)) { StatusText.Text = "SQL ID를 입력하세요."; return; }
        StatusText.Text = "이력 조회 중...";
        try
        {
            _history = await _svc.GetPlanHistoryAsync(sqlId, _session);
            // The anonymous rows show time, step count and elapsed time only, which is why the
            // full snapshots are kept separately in _history.
            HistoryGrid.ItemsSource = _history.Select(h =>
                new { h.SnapshotTime, Steps = h.Steps.Count, h.ElapsedMs }).ToList();
            StatusText.Text = $"{_history.Count}개 실행계획 이력";
        }
        catch (Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
    }

    private async void Compare_Click(object sender, RoutedEventArgs e)
    {
        // More than two selected rows are accepted; only the first two in SelectedItems are used.
        if (HistoryGrid.SelectedItems.Count < 2)
        {
            StatusText.Text = "비교할 계획 2개를 선택하세요 (Ctrl+클릭).";
            return;
        }
        // The two selected rows are compared, the earlier row in history order first.
        var idxA = HistoryGrid.Items.IndexOf(HistoryGrid.SelectedItems[0]);
        var idxB = HistoryGrid.Items.IndexOf(HistoryGrid.SelectedItems[1]);
        StatusText.Text = "비교 중...";
        try
        {
            // Min and Max order the pair by grid position. For example, selecting rows 3 and 1
            // gives before = _history[1] and after = _history[3].
            var before = _history[Math.Min(idxA, idxB)];
            var after  = _history[Math.Max(idxA, idxB)];
            // The plan grid shows the after snapshot's steps before the comparison is awaited, so
            // they stay visible even if the comparison throws.
            var grid   = after.Steps;
            PlanGrid.ItemsSource = grid;

            var diff = await _svc.ComparePlansAsync(SqlIdBox.Text.Trim(), before, after);
            ChangeSummaryBox.Text = diff.HasChanges
                ? string.Join("\n", diff.ChangeSummary)
                : "변경 없음";
        }
        catch (Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
    }
}

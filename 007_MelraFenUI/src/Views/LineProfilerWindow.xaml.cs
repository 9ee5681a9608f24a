/*
 * Runs a line-level profiling session on an Oracle session through the injected service.
 * Start_Click begins a run and keeps its id, and Stop_Click ends that run and loads its results.
 * Load_Click loads any earlier run picked from the run list. Results fill the unit combo, and each
 * unit selection rebuilds the line grid, marking about the slowest tenth of lines as hot.
 * _currentRunId is the state shared by start and stop, so Stop works only after a successful Start
 * in this window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class LineProfilerWindow : Window
{
    private readonly ILineProfilerService _svc;
    private readonly IOracleSession _session;
    /// <summary>
    /// Zero means no run has been started from this window, and Stop_Click checks for that value.
    /// </summary>
    private long _currentRunId;
    private IReadOnlyList<ProfileUnit> _currentUnits = Array.Empty<ProfileUnit>();

    public LineProfilerWindow(ILineProfilerService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
        // The run list is loaded without awaiting, so the window opens at once and the combo fills
        // when the query completes.
        _ = LoadRunsAsync();
    }

    private async Task LoadRunsAsync()
    {
        try
        {
            // Any failure here is swallowed, so the run combo keeps whatever it held before.
            var rows = await _svc.ListRunsAsync(_session);
            RunsCombo.ItemsSource = rows
                .Select(r => new RunItem { RunId = r.runId, StartedAt = r.startedAt })
                .ToList();
        }
        catch { }
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "프로파일링 시작 중...";
        try
        {
            var id = await _svc.StartAsync(_session);
            _currentRunId = id;
            RunIdText.Text = _currentRunId.ToString();
            StatusText.Text = $"프로파일링 중 — Run ID: {_currentRunId}";
        }
        catch (Exception ex) 
        { 
            StatusText.Text = "오류: " + ex.Message;
            // DBMS_PROFILER 미설치 감지
            if (ex.Message.Contains("ORA-"))
            {
                StatusText.Text += "\n→ DBMS_PROFILER 미설치 또는 권한 없음 — DBA에게 @$ORACLE_HOME/rdbms/admin/profload.sql 실행 요청";
            }
        }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRunId == 0) { StatusText.Text = "먼저 시작하세요."; return; }
        StatusText.Text = "프로파일링 중지 중...";
        try
        {
            await _svc.StopAsync(_currentRunId, _session);
            StatusText.Text = "중지 완료 — 결과 로드 중...";
            await LoadResultsAsync(_currentRunId);
            // The run list is reloaded after the results so the run just stopped appears in it.
            await LoadRunsAsync();
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        if (RunsCombo.SelectedItem is not RunItem item) { StatusText.Text = "실행 목록에서 항목을 선택하세요."; return; }
        await LoadResultsAsync(item.RunId);
    }

    private async Task LoadResultsAsync(long runId)
    {
        StatusText.Text = $"Run {runId} 결과 로드 중...";
        try
        {
            var run = await _svc.GetResultsAsync(runId, _session);
            _currentUnits = run.Units;
            UnitCombo.ItemsSource = run.Units;
            // Selecting the first unit raises Unit_Changed, which fills the line grid.
            if (run.Units.Count > 0) UnitCombo.SelectedIndex = 0;
            StatusText.Text = $"Run {runId} — {run.Units.Count}개 Unit";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private void Unit_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (UnitCombo.SelectedItem is not ProfileUnit unit)
        {
            LinesGrid.ItemsSource = null;
            return;
        }
        // 상위 10% 라인 강조
        var lines = unit.Lines;
        long threshold = 0;
        if (lines.Count > 0)
        {
            var sorted = lines.Select(l => l.TotalTimeMicros).OrderByDescending(t => t).ToList();
            // The cutoff is the top 10% rounded up, and at least one. For example, 25 lines give
            // ceil(2.5)=3, so the threshold is the third-largest total time, and 5 lines give 1,
            // the largest.
            int cutoff = Math.Max(1, (int)Math.Ceiling(sorted.Count * 0.1));
            threshold = sorted[cutoff - 1];
        }
        // Lines at or above the threshold are hot, so ties can mark more lines than the cutoff
        // count. When the threshold is 0, because there are no lines or the cutoff time is zero,
        // no line is hot.
        LinesGrid.ItemsSource = lines.Select(l => new ProfileLineVm
        {
            LineNo          = l.LineNo,
            TotalOccur      = l.TotalOccur,
            TotalTimeMicros = l.TotalTimeMicros,
            MinTimeMicros   = l.MinTimeMicros,
            MaxTimeMicros   = l.MaxTimeMicros,
            IsHot           = threshold > 0 && l.TotalTimeMicros >= threshold,
        }).ToList();
    }
}

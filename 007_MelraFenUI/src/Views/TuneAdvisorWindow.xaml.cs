/*
 * Runs the tuning advisor service on SQL typed by the user for the given session and shows its
 * findings and report text. Analysis starts only after the user confirms a warning dialog. Earlier
 * results are cleared before the call, and the progress bar is hidden again whether the call
 * succeeds or fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

/// <summary>TuneAdvisor — SQL 튜닝 어드바이저 DLG (MODAL)</summary>
public partial class TuneAdvisorWindow : Window
{
    private readonly ITuneAdvisorService _svc;
    private readonly Core.Connection.IOracleSession _session;

    public TuneAdvisorWindow(ITuneAdvisorService svc, Core.Connection.IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input is treated as empty.
        var sql = SqlBox.Text.Trim();
        if (string.IsNullOrEmpty(sql)) { StatusText.Text = "SQL을 입력하세요."; return; }

        // Any answer other than OK returns before the UI is reset, so earlier results stay on
        // screen.
        if (MessageBox.Show(this,
            "⚠ 권장 SQL을 운영 적용 전 스테이징 환경에서 반드시 회귀 검증하세요.\n\n" +
            "DBMS_SQLTUNE/Tuning Pack 라이선스 없이 실행하면 오류가 발생합니다.",
            "Tune Advisor 경고",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        StatusText.Text         = "분석 중...";
        Progress.Visibility     = Visibility.Visible;
        Progress.IsIndeterminate = true;
        // Cleared first so a failed run does not leave the previous findings showing.
        FindingsGrid.ItemsSource = null;
        ReportBox.Text          = string.Empty;

        try
        {
            var result = await _svc.AnalyzeAsync(sql, _session);
            FindingsGrid.ItemsSource = result.Findings;
            ReportBox.Text = result.Report;
            StatusText.Text = $"분석 완료 — {result.Findings.Count}개 항목 (태스크: {result.TaskName})";
        }
        catch (Exception ex)
        {
            StatusText.Text = "오류: " + ex.Message;
            // Errors containing "ORA-" get an extra hint about advisor privileges appended.
            if (ex.Message.Contains("ORA-"))
                StatusText.Text += "\n→ 권한 부족 가능성 — ADVISOR, ADMINISTER SQL TUNING SET 권한을 확인하세요.";
        }
        finally
        {
            // Runs on success and on error, so the progress bar never stays visible.
            Progress.IsIndeterminate = false;
            Progress.Visibility      = Visibility.Collapsed;
        }
    }
}

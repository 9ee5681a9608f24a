/*
 * Sends SQL text to an audit service and shows the returned findings in a grid with counts per
 * severity. The service comes in through the constructor. Audit_Click clears the previous results
 * and disables the window while AuditAsync is awaited. The finally block re-enables it whether the
 * call succeeds or throws.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class AICodeAuditWindow : Window
{
    private readonly IAICodeAuditService _svc;

    public AICodeAuditWindow(IAICodeAuditService svc)
    {
        InitializeComponent();
        _svc = svc;
    }

    private async void Audit_Click(object sender, RoutedEventArgs e)
    {
        var sql = SqlInputBox.Text.Trim();
        if (string.IsNullOrEmpty(sql)) { StatusText.Text = "SQL을 입력하세요."; return; }

        StatusText.Text = "감사 실행 중...";
        FindingsGrid.ItemsSource = null;
        SummaryText.Text = "";
        IsEnabled = false;

        try
        {
            var result = await _svc.AuditAsync(sql);
            FindingsGrid.ItemsSource = result.Findings;

            // Each severity is counted separately, so a finding with any other severity value
            // shows up only in the total.
            var critical = result.Findings.Count(f => f.Severity == AuditSeverity.Critical);
            var warn = result.Findings.Count(f => f.Severity == AuditSeverity.Warning);
            var info = result.Findings.Count(f => f.Severity == AuditSeverity.Info);
            SummaryText.Text = $"Critical {critical}건  |  Warning {warn}건  |  Info {info}건";
            StatusText.Text = $"감사 완료 — 총 {result.Findings.Count}건 발견";
        }
        catch (Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
        finally { IsEnabled = true; }
    }
}

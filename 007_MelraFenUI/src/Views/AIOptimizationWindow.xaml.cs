/*
 * Sends SQL text and an optional session to an optimization service, then shows the plan summary
 * and the suggestions it returns. Selecting a suggestion puts its ActionSql in a text box, and the
 * copy button copies whatever that box holds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;
using MelraFen.Core.Connection;

namespace MelraFen.UI.Views;

public partial class AIOptimizationWindow : Window
{
    private readonly IAIOptimizationService _svc;
    /// <summary>
    /// May be null; it is passed to SuggestAsync as given.
    /// </summary>
    private readonly IOracleSession? _session;

    public AIOptimizationWindow(IAIOptimizationService svc, IOracleSession? session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        var sql = SqlInputBox.Text.Trim();
        if (string.IsNullOrEmpty(sql)) { StatusText.Text = "SQL을 입력하세요."; return; }

        StatusText.Text = "분석 중...";
        SuggestionsGrid.ItemsSource = null;
        PlanBox.Text = string.Empty;
        // Clearing this box stops an earlier suggestion's SQL from being copied once a new
        // analysis starts.
        ActionSqlBox.Text = string.Empty;

        try
        {
            var result = await _svc.SuggestAsync(sql, _session);
            // A null plan summary is shown as an empty box.
            PlanBox.Text = result.ExecutionPlanSummary ?? "";
            SuggestionsGrid.ItemsSource = result.Suggestions;
            StatusText.Text = $"분석 완료 — {result.Suggestions.Count}개 제안";
            BottomStatus.Text = $"제안 {result.Suggestions.Count}건";
        }
        catch (Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
    }

    private void CopySql_Click(object sender, RoutedEventArgs e)
    {
        var sql = ActionSqlBox.Text;
        // Empty text is skipped, so copying with nothing selected leaves the clipboard unchanged.
        if (!string.IsNullOrEmpty(sql)) Clipboard.SetText(sql);
    }

    private void SuggestionsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SuggestionsGrid.SelectedItem is OptimizationSuggestion s)
            ActionSqlBox.Text = s.ActionSql;
    }
}

/*
 * Runs lint analysis on a schema the user types, or on one named object in it, and shows the
 * issues in a grid together with their count.
 */
using System;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class LintScopeWindow : Window
{
    private readonly ILintScopeService _svc;
    private readonly IOracleSession _session;

    public LintScopeWindow(ILintScopeService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        // The owner is trimmed and upper-cased before the check, so input made only of whitespace
        // counts as empty.
        var owner = OwnerBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner)) { StatusText.Text = "스키마를 입력하세요."; return; }
        StatusText.Text = "분석 중...";
        try
        {
            System.Collections.Generic.IReadOnlyList<LintIssue> issues;
            // A blank object box analyzes the whole schema. Otherwise the trimmed, upper-cased
            // name is analyzed as a PACKAGE BODY.
            if (string.IsNullOrWhiteSpace(ObjectBox.Text))
                issues = await _svc.AnalyzeSchemaAsync(owner, _session);
            else
                issues = await _svc.AnalyzeObjectAsync(owner, ObjectBox.Text.Trim().ToUpper(),
                    "PACKAGE BODY", _session);
            IssueGrid.ItemsSource = issues;
            StatusText.Text = $"{issues.Count}개 이슈 발견";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }
}

/*
 * Checks one schema against naming rules through INamingLintService and shows the returned issues
 * in a grid, with counts for each rule. It can also write the stored issues to a CSV file.
 * Lint_Click stores each successful result in _lastIssues, and ExportCsv_Click reads that list.
 */
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

/// <summary>
/// 命名規則 Lint 検証ウィンドウ
/// </summary>
public partial class NamingLintWindow : Window
{
    private readonly INamingLintService _svc;
    private readonly IOracleSession _session;
    /// <summary>
    /// The list starts empty so that the export Count check works before any check has run.
    /// </summary>
    private IReadOnlyList<NamingIssue> _lastIssues = Array.Empty<NamingIssue>();

    public NamingLintWindow(INamingLintService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc = svc;
        _session = session;
    }

    private async void Lint_Click(object sender, RoutedEventArgs e)
    {
        // The schema name is trimmed and upper-cased, so " hr " becomes "HR".
        var owner = OwnerBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner))
        {
            StatusText.Text = "스키마를 입력하세요.";
            return;
        }

        StatusText.Text = "검증 중...";
        SummaryText.Text = "";
        // The grid is cleared before the call, so an error leaves it empty rather than showing old
        // issues.
        IssueGrid.ItemsSource = null;

        try
        {
            _lastIssues = await _svc.LintAsync(owner, _session);
            IssueGrid.ItemsSource = _lastIssues;

            // Five rule IDs are counted separately; issues with any other RuleId appear only in
            // the total.
            var tables = _lastIssues.Count(i => i.RuleId == "RULE-N001");
            var columns = _lastIssues.Count(i => i.RuleId == "RULE-N002");
            var pks = _lastIssues.Count(i => i.RuleId == "RULE-N003");
            var fks = _lastIssues.Count(i => i.RuleId == "RULE-N004");
            var indexes = _lastIssues.Count(i => i.RuleId == "RULE-N005");

            SummaryText.Text = $"테이블 {tables}건  |  컬럼 {columns}건  |  PK {pks}건  |  FK {fks}건  |  인덱스 {indexes}건  |  총 {_lastIssues.Count}건 이슈";
            StatusText.Text = $"검증 완료 — {_lastIssues.Count}개 이슈";
        }
        catch (Exception ex)
        {
            StatusText.Text = "오류: " + ex.Message;
        }
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (_lastIssues.Count == 0)
        {
            StatusText.Text = "내보낼 이슈가 없습니다.";
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV 파일 (*.csv)|*.csv",
            FileName = $"NamingLint_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            // Passing false overwrites an existing file, and Encoding.UTF8 makes the writer start
            // the file with a byte order mark.
            using var writer = new System.IO.StreamWriter(dlg.FileName, false, System.Text.Encoding.UTF8);
            writer.WriteLine("오브젝트 유형,오브젝트 이름,규칙 ID,규칙 설명,권장 명칭");
            foreach (var issue in _lastIssues)
            {
                // Every field is quoted, with inner quotes doubled, so commas or line breaks
                // inside a value stay within one field; for example, a"b is written as "a""b".
                writer.WriteLine($"\"{EscapeCsv(issue.ObjectType)}\"," +
                                 $"\"{EscapeCsv(issue.ObjectName)}\"," +
                                 $"\"{EscapeCsv(issue.RuleId)}\"," +
                                 $"\"{EscapeCsv(issue.RuleDescription)}\"," +
                                 $"\"{EscapeCsv(issue.Suggestion)}\"");
            }
            StatusText.Text = $"CSV 저장 완료: {dlg.FileName}";
        }
        catch (Exception ex)
        {
            StatusText.Text = "CSV 저장 오류: " + ex.Message;
        }
    }

    /// <summary>
    /// Only quotes are doubled here, because the surrounding quotes are added by the caller.
    /// </summary>
    private static string EscapeCsv(string value) => value.Replace("\"", "\"\"");
}

/*
 * Builds test-data INSERT SQL for an Oracle table inside a modal dialog. Load reads the table's
 * columns through ObjectBrowserRepository on the session and shows each with a TestDataGenerator
 * preview value. Generate then feeds the loaded ColumnInfo list and a row count into
 * TestDataGenerator.Generate. The _columns and _columnsTable fields link the two steps, so
 * generation is refused unless columns were loaded for the name currently typed. The result can be
 * copied to the clipboard, or handed back through GeneratedSql with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Security;
using MelraFen.Core.TestData;
using MelraFen.UI.Helpers;

namespace MelraFen.UI.Views;

public class ColumnPreviewRow
{
    public string ColumnName { get; set; } = "";
    public string DataType   { get; set; } = "";
    public string DataLength { get; set; } = "";
    public string NullableStr { get; set; } = "";
    public string Sample     { get; set; } = "";
    /// <summary>
    /// Keeps the repository's ColumnInfo so generation uses the real metadata rather than the
    /// display strings.
    /// </summary>
    public ColumnInfo Source { get; set; } = new();
}

/// <summary>Oracle 테이블 샘플 데이터 생성 DLG (MODAL)</summary>
public partial class TestDataGenDialog : Window
{
    private readonly IOracleSession? _session;
    /// <summary>
    /// Columns from the last successful load, and the upper-cased table name they belong to.
    /// </summary>
    private List<ColumnPreviewRow> _columns = [];
    private string _columnsTable = "";

    public TestDataGenDialog(IOracleSession? session = null)
    {
        InitializeComponent();
        _session = session;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => WindowHelper.FitToScreen(this);

    // ── 컬럼 조회 ─────────────────────────────────────────────────────────────

    private async void LoadColumns_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed and upper-cased so it matches _columnsTable in Generate_Click; " emp " becomes
        // "EMP".
        var tableName = TxtTable.Text.Trim().ToUpper();
        if (string.IsNullOrWhiteSpace(tableName))
        {
            MessageBox.Show(this, "테이블명을 입력하세요.", "컬럼 조회");
            return;
        }

        if (_session is null)
        {
            MessageBox.Show(this, "Oracle 세션이 없습니다. 먼저 연결 후 다시 열어주세요.", "컬럼 조회");
            return;
        }

        TxtStatus.Text = "컬럼 조회 중...";

        try
        {
            // A name this guard rejects throws here, and the catch below shows its message in the
            // status line.
            SqlIdentifierGuard.ValidateQualified(tableName);
            var repo  = new ObjectBrowserRepository(_session);
            var cols  = await repo.GetColumnsAsync(tableName);

            // An empty result leaves any earlier _columns and _columnsTable untouched.
            if (cols.Count == 0)
            {
                TxtStatus.Text = "컬럼이 없거나 테이블을 찾을 수 없습니다.";
                return;
            }

            var gen  = new TestDataGenerator();
            _columns = cols.Select(c => new ColumnPreviewRow
            {
                ColumnName   = c.ColumnName,
                DataType     = c.DataType,
                DataLength   = c.DataLength?.ToString() ?? "",
                NullableStr  = c.Nullable ? "Y" : "N",
                Sample       = gen.PreviewValue(c, 1),
                Source       = c
            }).ToList();

            ColumnGrid.ItemsSource = _columns;
            // Recorded only after a successful load, so a failed load cannot pair new columns with
            // a stale name.
            _columnsTable = tableName;
            TxtStatus.Text = $"{cols.Count}개 컬럼 조회 완료";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "오류: " + ex.Message;
        }
    }

    // ── SQL 생성 ──────────────────────────────────────────────────────────────

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        var tableName = TxtTable.Text.Trim().ToUpper();
        if (string.IsNullOrWhiteSpace(tableName))
        {
            MessageBox.Show(this, "테이블명을 입력하세요.", "생성");
            return;
        }

        // If columns were loaded for EMP and the box now says DEPT, generation is refused until
        // DEPT is loaded.
        if (_columns.Count == 0 || tableName != _columnsTable)
        {
            MessageBox.Show(this, "먼저 '컬럼 조회' 버튼을 눌러 컬럼을 불러오세요.", "생성");
            return;
        }

        // Non-numeric text, 0, or 10001 are all rejected; 1 and 10000 are accepted.
        if (!int.TryParse(TxtRowCount.Text, out var rowCount) || rowCount < 1 || rowCount > 10000)
        {
            MessageBox.Show(this, "행 수는 1~10,000 사이 숫자로 입력하세요.", "생성");
            return;
        }

        string sql;
        try
        {
            SqlIdentifierGuard.ValidateQualified(tableName);
        }
        catch (ArgumentException argEx)
        {
            TxtStatus.Text = "오류: " + argEx.Message;
            return;
        }

        var gen = new TestDataGenerator();
        var columns = _columns.Select(c => c.Source).ToList();
        sql = gen.Generate(tableName, columns, rowCount);

        TxtResult.Text = sql;
        // N0 adds group separators to the character count, e.g. 12345 shows as 12,345 under a
        // culture that uses commas.
        TxtStatus.Text = $"INSERT SQL {rowCount}행 생성 완료  ({sql.Length:N0} 문자)";
    }

    // ── 클립보드 복사 ─────────────────────────────────────────────────────────

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(TxtResult.Text)) return;
        Clipboard.SetText(TxtResult.Text);
        TxtStatus.Text = "클립보드에 복사 완료";
    }

    // ── 새 탭으로 열기 ────────────────────────────────────────────────────────

    private void OpenInTab_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtResult.Text))
        {
            MessageBox.Show(this, "생성된 SQL이 없습니다. 먼저 '생성' 버튼을 누르세요.", "새 탭으로 열기");
            return;
        }
        // Set before DialogResult so a caller of ShowDialog can read it once the dialog returns
        // true.
        GeneratedSql = TxtResult.Text;
        DialogResult = true;
        Close();
    }

    // ── 닫기 ─────────────────────────────────────────────────────────────────

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    public string? GeneratedSql { get; private set; }
}

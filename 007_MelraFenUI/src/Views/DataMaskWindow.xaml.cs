/*
 * Lets the user pick an Oracle owner and source table, load its columns into an editable grid of
 * masking rules, preview the masked rows and then write masked data to a target table.
 * LoadColumns_Click fills the shared _rules collection from ALL_TAB_COLUMNS. Preview_Click and
 * Apply_Click both refuse to run until that collection has rows, turn each MaskRuleRow into a
 * MaskRule and pass the list to IDataMaskService along with the same IOracleSession. Each outcome,
 * success or failure, ends up as text in StatusText rather than an escaping exception.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class DataMaskWindow : Window
{
    private readonly IDataMaskService _svc;
    private readonly IOracleSession _session;
    /// <summary>
    /// Backs RulesGrid with one row per column of the loaded table, in COLUMN_ID order, and is the
    /// only source of rules for preview and apply.
    /// </summary>
    private readonly ObservableCollection<MaskRuleRow> _rules = new();

    public DataMaskWindow(IDataMaskService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc = svc;
        _session = session;
        // Binding the ObservableCollection lets the Clear and Add calls in LoadColumns_Click
        // refresh the grid without resetting ItemsSource.
        RulesGrid.ItemsSource = _rules;
    }

    private async void LoadColumns_Click(object sender, RoutedEventArgs e)
    {
        // Uppercasing matches how Oracle stores unquoted identifiers in its dictionary views, so
        // typing scott and emp finds SCOTT.EMP.
        var owner = OwnerBox.Text.Trim().ToUpper();
        var tableName = SourceBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(tableName))
        { StatusText.Text = "Owner와 소스 테이블을 입력하세요."; return; }

        StatusText.Text = "컬럼 로드 중...";
        try
        {
            // The values travel as the bind variables :owner and :tableName instead of being
            // spliced into the SQL text.
            var dict = new Dictionary<string, object?> { ["owner"] = owner, ["tableName"] = tableName };
            var result = await _session.ExecuteAsync(
                "SELECT COLUMN_NAME FROM ALL_TAB_COLUMNS WHERE OWNER = :owner AND TABLE_NAME = :tableName ORDER BY COLUMN_ID",
                dict);

            // On failure the existing rules are left untouched, so the grid keeps showing the
            // previous table's columns.
            if (!result.IsSuccess || result.Data is null)
            { StatusText.Text = "컬럼 조회 실패"; return; }

            // Clearing drops any Kind or FixedValue edits made for the previous table, and every
            // column starts again as Fake.
            _rules.Clear();
            foreach (System.Data.DataRow row in result.Data.Rows)
                _rules.Add(new MaskRuleRow(row["COLUMN_NAME"]?.ToString() ?? ""));

            StatusText.Text = $"{_rules.Count}개 컬럼 로드 완료";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        var owner = OwnerBox.Text.Trim().ToUpper();
        var sourceTable = SourceBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(sourceTable))
        { StatusText.Text = "Owner와 소스 테이블을 입력하세요."; return; }
        // Rules come only from loaded columns, so an empty grid would give the service nothing to
        // mask.
        if (_rules.Count == 0) { StatusText.Text = "먼저 컬럼을 로드하세요."; return; }

        StatusText.Text = "미리보기 중...";
        try
        {
            // ToList takes a snapshot of the grid now, so edits made while the preview is awaited
            // do not reach the service.
            var rules = _rules.Select(r => new MaskRule(r.ColumnName, r.Kind, r.FixedValue)).ToList();
            var result = await _svc.PreviewAsync(owner, sourceTable, rules, _session);
            PreviewGrid.ItemsSource = result.Rows;
            StatusText.Text = $"미리보기 완료 — {result.Rows.Count}행";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        var owner = OwnerBox.Text.Trim().ToUpper();
        var sourceTable = SourceBox.Text.Trim().ToUpper();
        var targetTable = TargetBox.Text.Trim().ToUpper();

        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(sourceTable) || string.IsNullOrEmpty(targetTable))
        { StatusText.Text = "Owner, 소스 테이블, 대상 테이블을 모두 입력하세요."; return; }
        if (_rules.Count == 0) { StatusText.Text = "먼저 컬럼을 로드하세요."; return; }

        // Nothing reaches the service unless the answer is Yes; choosing No returns silently and
        // leaves the status unchanged.
        var confirm = MessageBox.Show(
            this,
            MelraFen.UI.Themes.L.F("Win_DataMask_BackupConfirm_Message", "⚠ 마스킹은 대상 테이블 데이터를 영구히 바꿉니다.\n\n'{0}' → '{1}' 마스킹을 실행하기 전에 백업을 마쳤습니까?\n\n백업 없이 진행하면 원본 데이터를 되살릴 수 없습니다.", sourceTable, targetTable),
            MelraFen.UI.Themes.L.T("Win_DataMask_BackupConfirm_Title", "마스킹 실행 — 백업 필수 확인"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        StatusText.Text = "마스킹 실행 중...";
        try
        {
            var rules = _rules.Select(r => new MaskRule(r.ColumnName, r.Kind, r.FixedValue)).ToList();
            var result = await _svc.ApplyToTargetAsync(owner, sourceTable, targetTable, rules, _session);
            // The service reports its own failure through Error instead of throwing, and
            // RowsUpdated is shown only when Error is null.
            StatusText.Text = result.Error is null
                ? $"마스킹 완료 — {result.RowsUpdated}행 처리"
                : "오류: " + result.Error;
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }
}

/// <summary>
/// Row type for RulesGrid: ColumnName is fixed at construction, while Kind and FixedValue are
/// editable and announce every change so bound cells refresh.
/// </summary>
internal sealed class MaskRuleRow : System.ComponentModel.INotifyPropertyChanged
{
    public string ColumnName { get; }
    private MaskKind _kind;
    /// <summary>
    /// KindDisplay is derived from _kind, so its change is raised too or a cell bound to it would
    /// keep the old text.
    /// </summary>
    public MaskKind Kind { get => _kind; set { _kind = value; OnPropertyChanged(nameof(Kind)); OnPropertyChanged(nameof(KindDisplay)); } }
    public string KindDisplay => _kind.ToString();
    private string? _fixedValue;
    public string? FixedValue { get => _fixedValue; set { _fixedValue = value; OnPropertyChanged(nameof(FixedValue)); } }
    /// <summary>
    /// Each row carries every MaskKind value for its kind picker.
    /// </summary>
    public IReadOnlyList<MaskKind> KindOptions { get; } = System.Enum.GetValues<MaskKind>().ToList().AsReadOnly();

    public MaskRuleRow(string columnName)
    {
        ColumnName = columnName;
        // A new row starts as Fake with no FixedValue.
        _kind = MaskKind.Fake;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

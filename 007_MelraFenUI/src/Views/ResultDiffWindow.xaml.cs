/*
 * Compares two DataTables through IResultDiffService and shows the outcome in two side-by-side
 * grids. Tables arrive through the constructor or through SetLeftData/SetRightData, and a diff
 * runs as soon as both sides are set. The Compare button runs it again, which also picks up edited
 * key-column text. RunDiff turns the single diff result into two display tables, one holding left
 * values and one holding right values, each with a leading _Side column.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;
using MelraFen.UI.Tutorial;

namespace MelraFen.UI.Views;

/// <summary>Result Diff 창. 좌/우 ResultTable을 받아 ResultDiffService로 비교한다.</summary>
public partial class ResultDiffWindow : Window
{
    private readonly IResultDiffService _svc;
    private DataTable? _leftData;
    private DataTable? _rightData;

    public ResultDiffWindow(IResultDiffService svc, DataTable? left = null, DataTable? right = null)
    {
        InitializeComponent();
        _svc = svc;
        _leftData = left;
        _rightData = right;
        // This diff can run from the constructor because InitializeComponent has already created
        // TxtKeyColumns and both grids, so the key box still holds its initial text.
        if (left != null && right != null)
            RunDiff(left, right);
        Loaded += (_, _) =>
        {
            MelraFen.UI.Tutorial.TutorialController.Instance.Show(this, "result-diff");
            // The handler is removed before it is added, so a repeated Loaded event still leaves
            // only one subscription.
            MelraFen.UI.Tutorial.TutorialState.Instance.OnChanged -= OnTutorialChanged;
            MelraFen.UI.Tutorial.TutorialState.Instance.OnChanged += OnTutorialChanged;
        };
        // Unsubscribing on close stops the shared TutorialState instance from holding this closed
        // window and calling Show on it.
        Closed += (_, _) => MelraFen.UI.Tutorial.TutorialState.Instance.OnChanged -= OnTutorialChanged;
    }

    private void OnTutorialChanged(object? sender, EventArgs e) =>
        MelraFen.UI.Tutorial.TutorialController.Instance.Show(this, "result-diff");

    public void SetLeftData(DataTable data)
    {
        _leftData = data;
        TryAutoDiff();
    }

    public void SetRightData(DataTable data)
    {
        _rightData = data;
        TryAutoDiff();
    }

    private void TryAutoDiff()
    {
        if (_leftData != null && _rightData != null)
            RunDiff(_leftData, _rightData);
    }

    private void Compare_Click(object sender, RoutedEventArgs e)
    {
        if (_leftData == null || _rightData == null)
        {
            StatusText.Text = "왼쪽/오른쪽 데이터가 없습니다.";
            return;
        }

        RunDiff(_leftData, _rightData);
    }

    private void RunDiff(DataTable left, DataTable right)
    {
        try
        {
            // Splits comma-separated key names and trims them, so " id, ,name " becomes
            // ["id","name"]. Blank text gives an empty list, which is passed to Diff unchanged.
            var keyCols = TxtKeyColumns.Text
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim())
                .Where(k => !string.IsNullOrEmpty(k))
                .ToList()
                .AsReadOnly();

            var result = _svc.Diff(left, right, keyCols);

            // DataGrid 바인딩용 DataTable 생성
            var leftTable  = BuildDisplayTable(result, isLeft: true);
            var rightTable = BuildDisplayTable(result, isLeft: false);

            // The grids are reassigned only after Diff and both tables succeed, so on an error
            // they keep the previous comparison.
            LeftGrid.ItemsSource  = leftTable.DefaultView;
            RightGrid.ItemsSource = rightTable.DefaultView;

            SummaryText.Text =
                $"좌전용:{result.OnlyLeft} 우전용:{result.OnlyRight} " +
                $"수정:{result.Modified} 동일:{result.Identical}";

            StatusText.Text = $"비교 완료 — 총 {result.Rows.Count}행";
        }
        catch (Exception ex)
        {
            StatusText.Text = "오류: " + ex.Message;
        }
    }

    /// <summary>DiffRow 목록에서 왼쪽/오른쪽 DataTable을 재구성. Side 컬럼만 추가.</summary>
    private static DataTable BuildDisplayTable(ResultDiffResult result, bool isLeft)
    {
        // Both tables follow result.Rows in the same order, so row i in the left grid pairs with
        // row i in the right grid.
        var table = new DataTable();
        // Side 구분 컬럼 추가
        table.Columns.Add("_Side", typeof(string));
        foreach (var col in result.Columns)
            table.Columns.Add(col, typeof(string));

        foreach (var row in result.Rows)
        {
            var values = isLeft ? row.LeftValues : row.RightValues;
            var dr = table.NewRow();
            dr["_Side"] = row.Side.ToString();
            for (int i = 0; i < result.Columns.Count; i++)
            {
                // Values may be null or shorter than Columns, and missing cells become DBNull.
                // With three columns and two values, the third cell is DBNull.
                var val = i < (values?.Count ?? 0) ? values![i] : null;
                dr[result.Columns[i]] = val ?? (object)DBNull.Value;
            }
            table.Rows.Add(dr);
        }

        return table;
    }
}

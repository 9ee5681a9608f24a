/*
 * Compares two tables on the session by the entered key columns and shows each differing row in a
 * grid, along with counts per change kind. Compare_Click validates and normalises the input and
 * awaits the diff service. BuildDiffTable then turns the result rows into an all-string DataTable.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;
namespace MelraFen.UI.Views;

public partial class DataDiffWindow : Window
{
    private readonly IDataDiffService _svc;
    private readonly IOracleSession   _session;

    public DataDiffWindow(IDataDiffService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    private async void Compare_Click(object sender, RoutedEventArgs e)
    {
        string src  = SourceTableBox.Text.Trim().ToUpper();
        string tgt  = TargetTableBox.Text.Trim().ToUpper();
        // Splits on commas, trims and upper-cases, so " id, name ," becomes ID and NAME; an input
        // of only commas yields no keys and is rejected below.
        var keys    = KeyColumnsBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries)
                          .Select(k => k.Trim().ToUpper()).ToList();

        if (string.IsNullOrEmpty(src) || string.IsNullOrEmpty(tgt) || !keys.Any())
        { StatusText.Text = "소스, 대상, PK 컬럼을 모두 입력하세요."; return; }

        StatusText.Text = "비교 중...";
        try
        {
            var result  = await _svc.CompareAsync(src, tgt, keys, _session);
            var dt      = BuildDiffTable(result);
            DiffGrid.ItemsSource = dt.DefaultView;
            SummaryText.Text =
                $"추가:{result.AddedCount} 삭제:{result.DeletedCount} 변경:{result.ModifiedCount}";
            StatusText.Text = $"비교 완료 — 총 {result.Rows.Count}행";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private static DataTable BuildDiffTable(DataDiffResult result)
    {
        var dt = new DataTable();
        dt.Columns.Add("변경유형", typeof(string));

        // Column names from the first row
        var cols = result.Rows.FirstOrDefault()?.SourceValues.Keys
                ?? result.Rows.FirstOrDefault()?.TargetValues.Keys
                ?? Enumerable.Empty<string>();
        foreach (var col in cols) dt.Columns.Add(col, typeof(string));

        foreach (var row in result.Rows)
        {
            var r = dt.NewRow();
            r["변경유형"] = row.Kind switch
            {
                DiffRowKind.Added    => "추가",
                DiffRowKind.Deleted  => "삭제",
                DiffRowKind.Modified => "변경",
                _ => "-"
            };
            // Deleted rows show their source values, and added and modified rows show target
            // values; a value missing from that row becomes an empty string.
            var src_data = row.Kind == DiffRowKind.Deleted ? row.SourceValues : row.TargetValues;
            foreach (var col in cols)
                if (dt.Columns.Contains(col))
                    r[col] = src_data.GetValueOrDefault(col) ?? "";
            dt.Rows.Add(r);
        }
        return dt;
    }
}

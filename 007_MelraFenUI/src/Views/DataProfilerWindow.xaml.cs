/*
 * Profiles the columns of a table named by owner and table name through the profiler service. The
 * result is wrapped in one list of ColumnProfileRow objects. That list feeds both the column name
 * list and the summary grid. Picking an entry in the name list shows that column's details, looked
 * up by its position. ColumnProfileRow is a read-only view over ColumnProfile that also turns the
 * null ratio into a percentage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class DataProfilerWindow : Window
{
    private readonly IDataProfilerService _svc;
    private readonly IOracleSession _session;
    private IReadOnlyList<ColumnProfileRow>? _profileRows;

    public DataProfilerWindow(IDataProfilerService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    private async void ProfileBtn_Click(object sender, RoutedEventArgs e)
    {
        string owner = OwnerBox.Text.Trim();
        string table = TableNameBox.Text.Trim();
        // Both fields are trimmed first, so input made only of spaces counts as missing.
        if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(table))
        { StatusText.Text = "Owner와 테이블명을 입력하세요."; return; }

        ProfileBtn.IsEnabled = false;
        StatusText.Text = "프로파일링 중...";
        // Old results are cleared before the await, so a failed run leaves no stale rows and the
        // selection handler sees nothing to show.
        ColumnList.Items.Clear();
        SummaryGrid.ItemsSource = null;
        _profileRows = null;

        try
        {
            var profile = await _svc.ProfileTableAsync(owner, table, _session);
            _profileRows = profile.Columns.Select(c => new ColumnProfileRow(c)).ToList();

            // Names are added in the same order as _profileRows, so a list index is also a row
            // index in ColumnList_SelectionChanged.
            foreach (var row in _profileRows)
                ColumnList.Items.Add($"{row.Name}  ({row.DataType})");

            SummaryGrid.ItemsSource = _profileRows;
            StatusText.Text = $"{profile.Columns.Count}개 컬럼 프로파일링 완료";
        }
        catch (Exception ex)
        {
            StatusText.Text = "오류: " + ex.Message;
        }
        finally
        {
            // Re-enabled in finally so the button works again after an error.
            ProfileBtn.IsEnabled = true;
        }
    }

    private void ColumnList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        int idx = ColumnList.SelectedIndex;
        // Covers no profile yet, no selection (index -1) and an index past the rows; each of these
        // blanks the detail fields.
        if (_profileRows is null || idx < 0 || idx >= _profileRows.Count)
        {
            ClearDetail();
            return;
        }

        var row = _profileRows[idx];
        DetailName.Text   = row.Name;
        DetailType.Text   = row.DataType;
        DetailTotal.Text  = row.TotalRows.ToString("N0");
        // For example, 1234 nulls and a NullRatio of 0.125 display as 1,234 (12.5%).
        DetailNull.Text   = $"{row.NullCount:N0}  ({row.NullRatioPct:F1}%)";
        DetailUnique.Text = row.UniqueCount.ToString("N0");
        // A missing min or max is shown with a placeholder text instead of a blank.
        DetailMinMax.Text = $"{row.MinValue ?? "(없음)"}  /  {row.MaxValue ?? "(없음)"}";
    }

    private void ClearDetail()
    {
        DetailName.Text = DetailType.Text = DetailTotal.Text =
        DetailNull.Text = DetailUnique.Text = DetailMinMax.Text = "";
    }
}

internal sealed class ColumnProfileRow
{
    private readonly ColumnProfile _p;

    public ColumnProfileRow(ColumnProfile p)
    {
        _p = p;
    }

    public string Name        => _p.Name;
    public string DataType    => _p.DataType;
    public long TotalRows     => _p.TotalRows;
    public long NullCount     => _p.NullCount;
    public long UniqueCount   => _p.UniqueCount;
    public string? MinValue   => _p.MinValue;
    public string? MaxValue   => _p.MaxValue;
    /// <summary>
    /// Scales the ratio by 100, so 0.25 becomes 25 for the F1 display.
    /// </summary>
    public double NullRatioPct => _p.NullRatio * 100d;
}

/*
 * Code-behind for a search window that runs an object usage search through its view model, lets
 * the user cancel it, raises an event for a double-clicked result and saves the results as CSV,
 * TSV or Markdown. Search_Click and Cancel_Click share one cancellation source. The three export
 * handlers go through TryPrepareExport, which checks for results, asks for a file path and then
 * builds a string-only DataTable from the view model's rows. The two converters format grid cells,
 * and the status labels are reused by the export so files and grid show the same text.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelraFen.Abstractions;
using MelraFen.Core.Grid;
using MelraFen.UI.ViewModels;
using MelraFen.UI.Themes;
using Microsoft.Win32;

namespace MelraFen.UI.Views;

public partial class ObjectUsageSearchWindow : Window
{
    private readonly ObjectUsageSearchViewModel _vm;
    /// <summary>
    /// Holds the source for the latest search; it is replaced on every Search_Click and signalled
    /// by Cancel_Click.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// Raised with the selected row on double-click; the window itself does nothing else with the
    /// row.
    /// </summary>
    public event Action<ObjectUsageResultRow>? ResultActivated;

    public ObjectUsageSearchWindow(ObjectUsageSearchViewModel vm)
    {
        InitializeComponent();
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        DataContext = _vm;
        // Starts the window in any-term mode; the choice reaches _vm.Mode only through the radio
        // Checked handlers.
        ModeAnyRadio.IsChecked = true;
    }

    private void ModeAnyRadio_Checked(object sender, RoutedEventArgs e) => _vm.Mode = SearchTermMode.AnyTerm;

    private void ModeAllRadio_Checked(object sender, RoutedEventArgs e) => _vm.Mode = SearchTermMode.AllTerms;

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        // Any earlier search is cancelled and its source disposed before a new source is made, and
        // the token passed on comes from the local copy.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        var cts = _searchCts = new CancellationTokenSource();
        BtnSearch.IsEnabled = false;
        BtnCancel.IsEnabled = true;
        try
        {
            // Resuming on the UI thread lets the finally block touch the buttons; they are
            // restored whether the search completes, is cancelled or throws.
            await _vm.RunSearchAsync(cts.Token).ConfigureAwait(true);
        }
        finally
        {
            BtnSearch.IsEnabled = true;
            BtnCancel.IsEnabled = false;
        }
    }

    /// <summary>
    /// Only signals the token; the buttons are reset by the finally block in Search_Click.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _searchCts?.Cancel();

    private void ResultGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ResultGrid.SelectedItem is ObjectUsageResultRow row)
            ResultActivated?.Invoke(row);
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
        => ExportDelimited(',', "csv", "CSV (*.csv)|*.csv");

    private void ExportTsv_Click(object sender, RoutedEventArgs e)
        => ExportDelimited('\t', "tsv", "TSV (*.tsv)|*.tsv");

    private void ExportMd_Click(object sender, RoutedEventArgs e)
    {
        if (!TryPrepareExport("md", "Markdown (*.md)|*.md", out var table, out var path)) return;
        try
        {
            // The encoding argument true makes the file start with a UTF-8 byte order mark.
            File.WriteAllText(path!, MarkdownTableBuilder.Build(table!), new UTF8Encoding(true));
            ExportStatusText.Text = L.F("Win_ObjSearch_ExportSaved", "내보내기 완료: {0}", path);
        }
        catch (Exception ex)
        {
            ExportStatusText.Text = L.F("Win_ObjSearch_ExportError", "내보내기 오류: {0}", ex.Message);
        }
    }

    private void ExportDelimited(char delimiter, string extension, string filter)
    {
        if (!TryPrepareExport(extension, filter, out var table, out var path)) return;
        try
        {
            File.WriteAllText(path!, DelimitedTextBuilder.Build(table!, delimiter, true), new UTF8Encoding(true));
            ExportStatusText.Text = L.F("Win_ObjSearch_ExportSaved", "내보내기 완료: {0}", path);
        }
        catch (Exception ex)
        {
            ExportStatusText.Text = L.F("Win_ObjSearch_ExportError", "내보내기 오류: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Returns false, with both out values null and nothing written, when there are no results or
    /// the save dialog is not confirmed; the table is built only after a path is chosen.
    /// </summary>
    private bool TryPrepareExport(string extension, string filter, out DataTable? table, out string? path)
    {
        table = null;
        path = null;
        if (_vm.Results.Count == 0)
        {
            ExportStatusText.Text = L.T("Status_ObjSearch_ExportEmpty", "내보낼 결과가 없습니다.");
            return false;
        }

        var dlg = new SaveFileDialog
        {
            Filter = filter,
            FileName = "object_usage_search." + extension,
        };
        // ShowDialog returns a nullable bool, so a closed or cancelled dialog also aborts.
        if (dlg.ShowDialog(this) != true) return false;

        table = BuildExportTable();
        path = dlg.FileName;
        return true;
    }

    /// <summary>
    /// Every cell is stored as text, in the same column order as the headers, so each builder
    /// receives display-ready strings.
    /// </summary>
    private DataTable BuildExportTable()
    {
        var t = new DataTable();
        t.Columns.Add(L.T("Win_ObjSearch_Col_Schema", "스키마"));
        t.Columns.Add(L.T("Win_ObjSearch_Col_Object", "오브젝트"));
        t.Columns.Add(L.T("Win_ObjSearch_Col_Type", "타입"));
        t.Columns.Add(L.T("Win_ObjSearch_Col_Line", "줄번호"));
        t.Columns.Add(L.T("Win_ObjSearch_Col_Match", "매치어"));
        t.Columns.Add(L.T("Win_ObjSearch_Col_Snippet", "SQL 조각"));
        t.Columns.Add(L.T("Win_ObjSearch_Col_Status", "상태"));
        foreach (var row in _vm.Results)
        {
            t.Rows.Add(
                row.Schema,
                row.ObjectName,
                row.Type.ToString(),
                row.Line > 0 ? row.Line.ToString(CultureInfo.InvariantCulture) : string.Empty,
                row.MatchedTerm,
                row.SqlSnippet,
                ObjSearchStatusToTextConverter.Label(row.Status));
        }
        return t;
    }
}

/// <summary>
/// Anything other than a status value becomes an empty string; conversion back is not supported.
/// </summary>
public sealed class ObjSearchStatusToTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not DbObjectSearchStatus status)
            return string.Empty;
        return Label(status);
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Statuses without a label here fall back to the enum member's name.
    /// </summary>
    public static string Label(DbObjectSearchStatus status) => status switch
    {
        DbObjectSearchStatus.Matched => L.T("Status_ObjSearch_Row_Matched", "일치"),
        DbObjectSearchStatus.NotFound => L.T("Status_ObjSearch_Row_NotFound", "없음"),
        DbObjectSearchStatus.NoSourceAccess => L.T("Status_ObjSearch_Row_NoAccess", "권한없음"),
        _ => status.ToString()
    };
}

/// <summary>
/// Shows only positive ints as invariant digits; zero, negatives, null and other types all become
/// an empty string.
/// </summary>
public sealed class ZeroToBlankConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is int x && x > 0)
            return x.ToString(CultureInfo.InvariantCulture);
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/*
 * Switches a result grid between three views: the original rows, one row at a time, or rows turned
 * into columns. Refresh reads the current table, the tab's desired mode and the edit state. It
 * then either shows the normal grid, or has Build make a read-only string copy of one page of
 * visible rows and shows it with ShowTransposed. Toolbar toggles and banner buttons go through
 * Request and Page, which adjust _pageOffset or the desired mode and then call Refresh.
 * SyncToolbar sets the toggles back while _syncingToolbar is raised, so their Checked/Unchecked
 * handlers do not re-enter Request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Grid;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Controllers;

/// <summary>
/// 결과 표 보기 방식(정상 · 레코드 · 전치)의 단일 소유자예요. 정상은 원본 표를, 레코드는 한 행씩
/// 「열 이름 | 값」 으로, 전치는 여러 행을 열로 돌려 보여 줘요. 돌린 표는 읽기 전용 사본이라
/// 원본 행은 건드리지 않고, 필터·결과가 바뀔 때마다 <see cref="Refresh"/> 로 다시 만들어요.
/// 원하는 방식은 탭이 기억하고(<c>getDesired/setDesired</c>), 편집 중에는 언제나 정상 보기예요.
/// </summary>
public sealed class ResultViewModeController
{
    /// <summary>전치 보기 한 쪽에 담는 원본 행 수 — 더 많으면 ◀ ▶ 로 넘겨 봐요.</summary>
    private const int TransposePageSize = 100;

    private readonly DataGrid _normalGrid;
    private readonly DataGrid _transposedGrid;
    private readonly Func<DataTable?> _data;
    private readonly Func<bool> _isEditMode;
    private readonly Action<string> _setStatus;
    private readonly ResultViewBanner _banner;
    private readonly ResultViewToolbar _toolbar;
    private readonly Func<ResultViewMode> _getDesired;
    private readonly Action<ResultViewMode> _setDesired;

    /// <summary>
    /// The page being shown. It is null in normal view and after a failed build, so ExportTable,
    /// Page and ApplyFind all act on nothing then.
    /// </summary>
    private TransposeResult? _current;
    /// <summary>
    /// The table last seen by Refresh, compared by reference to detect a new result.
    /// </summary>
    private DataTable? _source;
    /// <summary>
    /// Position of the page's first row among the visible (filtered, sorted) source rows, counted
    /// from 0.
    /// </summary>
    private int _pageOffset;
    /// <summary>
    /// Raised only inside SyncToolbar so that setting IsChecked from code is not taken as a user
    /// request.
    /// </summary>
    private bool _syncingToolbar;

    public ResultViewModeController(
        DataGrid normalGrid,
        DataGrid transposedGrid,
        Func<DataTable?> data,
        Func<bool> isEditMode,
        Action<string> setStatus,
        ResultViewBanner banner,
        ResultViewToolbar toolbar,
        Func<ResultViewMode> getDesired,
        Action<ResultViewMode> setDesired)
    {
        _normalGrid = normalGrid ?? throw new ArgumentNullException(nameof(normalGrid));
        _transposedGrid = transposedGrid ?? throw new ArgumentNullException(nameof(transposedGrid));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _isEditMode = isEditMode ?? throw new ArgumentNullException(nameof(isEditMode));
        _setStatus = setStatus ?? throw new ArgumentNullException(nameof(setStatus));
        _banner = banner ?? throw new ArgumentNullException(nameof(banner));
        _toolbar = toolbar ?? throw new ArgumentNullException(nameof(toolbar));
        _getDesired = getDesired ?? throw new ArgumentNullException(nameof(getDesired));
        _setDesired = setDesired ?? throw new ArgumentNullException(nameof(setDesired));

        // 도구모음 단추는 있는 것만 잇는다 — 비어 있는 칸(null)은 그 방식을 단추로 고를 수 없다는 뜻이다.
        Hook(_toolbar.Normal, ResultViewMode.Normal);
        Hook(_toolbar.Record, ResultViewMode.Record);
        Hook(_toolbar.Transpose, ResultViewMode.Transpose);
        // Flip is a single toggle covering both directions: checked asks for transpose, unchecked
        // for normal.
        if (_toolbar.Flip is { } flip)
        {
            flip.Checked += (_, _) => { if (!_syncingToolbar) Request(ResultViewMode.Transpose); };
            flip.Unchecked += (_, _) => { if (!_syncingToolbar) Request(ResultViewMode.Normal); };
        }

        _banner.PrevButton.Click += (_, _) => Page(-1);
        _banner.NextButton.Click += (_, _) => Page(+1);
        _banner.BackButton.Click += (_, _) => Request(ResultViewMode.Normal);
        // Retry rebuilds with the same mode and page offset after a failure.
        _banner.RetryButton.Click += (_, _) => Refresh();
        _banner.FindBox.TextChanged += (_, _) => ApplyFind();
    }

    /// <summary>지금 보이는 돌린 표(정상 보기면 null) — 전치 표의 복사·내보내기 원본이에요.</summary>
    public DataTable? ExportTable() => _current?.Table;

    /// <summary>
    /// 탭·결과·필터·편집 상태를 다시 읽어 보기를 맞춰요. 결과 표가 바뀌었으면 첫 쪽부터 보여 줘요.
    /// </summary>
    public void Refresh()
    {
        var data = _data();
        // Only a different table instance resets paging; the same table with a new filter or sort
        // keeps its page, and the clamp below handles overshoot.
        if (!ReferenceEquals(data, _source))
        {
            _source = data;
            _pageOffset = 0;
        }

        var mode = _getDesired();
        // Only the local mode is forced to normal; the tab's stored choice is kept, so the rotated
        // view returns once editing ends.
        if (mode != ResultViewMode.Normal && _isEditMode())
        {
            // 편집은 원본 표에서만 — 돌린 사본을 고쳐도 저장할 곳이 없다.
            mode = ResultViewMode.Normal;
        }
        // No table or a table with zero columns has nothing to rotate, so it falls back to the
        // normal view.
        if (mode == ResultViewMode.Normal || data is null || data.Columns.Count == 0)
        {
            ShowNormal();
            SyncToolbar(ResultViewMode.Normal);
            return;
        }

        try
        {
            int pageSize = mode == ResultViewMode.Record ? 1 : TransposePageSize;
            _current = Build(data, _pageOffset, pageSize);
            // 필터로 행이 줄어 쪽 위치가 끝을 넘었으면 마지막 쪽으로 당긴다.
            if (_current.IncludedRowCount == 0 && _current.SourceRowTotal > 0)
            {
                _pageOffset = Math.Max(0, (_current.SourceRowTotal - 1) / pageSize * pageSize);
                _current = Build(data, _pageOffset, pageSize);
            }
            ShowTransposed(mode);
        }
        catch (Exception ex)
        {
            _current = null;
            ShowFailure(mode, ex.Message);
        }
        SyncToolbar(mode);
    }

    private void Hook(System.Windows.Controls.Primitives.ToggleButton? button, ResultViewMode mode)
    {
        if (button is null)
            return;
        button.Checked += (_, _) => { if (!_syncingToolbar) Request(mode); };
        // Unchecking reverts to normal only when the button belongs to the active mode; unchecking
        // any other button changes nothing.
        button.Unchecked += (_, _) => { if (!_syncingToolbar && _getDesired() == mode) Request(ResultViewMode.Normal); };
    }

    private void Request(ResultViewMode mode)
    {
        if (mode != ResultViewMode.Normal && _isEditMode())
        {
            _setStatus(L.T("ViewMode_EditBlocks", "편집 중에는 원래 보기만 돼요 — 편집을 마치거나 취소한 뒤 바꿔 주세요."));
            // Pops the toggle the user just pressed back to normal, since the request was refused.
            SyncToolbar(ResultViewMode.Normal);
            return;
        }
        // A new mode starts from the first page; re-requesting the current mode keeps the
        // position.
        if (mode != _getDesired())
            _pageOffset = 0;
        _setDesired(mode);
        Refresh();
    }

    private void Page(int direction)
    {
        if (_current is null)
            return;
        int pageSize = _getDesired() == ResultViewMode.Record ? 1 : TransposePageSize;
        // In transpose mode at offset 100, Next gives 200; with 150 visible rows that is past the
        // end and is ignored. Prev from 0 gives -100 and is also ignored.
        int next = _pageOffset + direction * pageSize;
        if (next < 0 || next >= _current.SourceRowTotal)
            return;
        _pageOffset = next;
        Refresh();
    }

    /// <summary>
    /// 보이는(필터를 거친) 원본 행 중 <paramref name="offset"/> 부터 <paramref name="pageSize"/> 개를 돌려요.
    /// 돌린 표의 첫 열은 원본 열 이름, 나머지 열은 원본 행 번호(1부터)예요.
    /// </summary>
    private static TransposeResult Build(DataTable data, int offset, int pageSize)
    {
        // Goes through DefaultView, so the normal grid's row filter and sort decide which rows
        // appear and in what order.
        var visible = data.DefaultView.Cast<DataRowView>().Select(v => v.Row).ToList();
        var pageRows = visible.Skip(offset).Take(pageSize).ToList();
        var sourceColumns = data.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

        var table = new DataTable("Transposed");
        // The first column holds the source column names. Each further column is one source row,
        // named by its 1-based visible position: offset 100 with three rows gives columns "101",
        // "102" and "103".
        table.Columns.Add(Texts.ColumnHeader, typeof(string));
        var valueColumns = new List<string>();
        for (int i = 0; i < pageRows.Count; i++)
        {
            // 열 이름은 행 번호 — 같은 번호가 둘일 수 없으니 겹치지 않는다.
            var name = (offset + i + 1).ToString();
            table.Columns.Add(name, typeof(string));
            valueColumns.Add(name);
        }
        foreach (DataColumn column in data.Columns)
        {
            var values = new object[pageRows.Count + 1];
            values[0] = column.ColumnName;
            for (int i = 0; i < pageRows.Count; i++)
            {
                var raw = pageRows[i][column];
                // Each source column becomes one row of strings. Null and DBNull show the
                // localized null text; other values are converted with the current culture and
                // passed through CellTextFlattener.
                values[i + 1] = raw is null || raw == DBNull.Value
                    ? Texts.Null
                    : CellTextFlattener.Flatten(Convert.ToString(raw, System.Globalization.CultureInfo.CurrentCulture));
            }
            table.Rows.Add(values);
        }
        table.AcceptChanges();

        return new TransposeResult(
            table,
            sourceColumns,
            pageRows,
            valueColumns,
            visible.Count,
            offset,
            pageRows.Count,
            offset + pageRows.Count < visible.Count);
    }

    private void ShowNormal()
    {
        // Clearing the page here also makes ExportTable return null.
        _current = null;
        _transposedGrid.ItemsSource = null;
        _transposedGrid.Visibility = Visibility.Collapsed;
        _normalGrid.Visibility = Visibility.Visible;
        _banner.Root.Visibility = Visibility.Collapsed;
    }

    private void ShowTransposed(ResultViewMode mode)
    {
        // Only called from Refresh right after Build succeeds, so the page is set.
        var result = _current!;
        _transposedGrid.ItemsSource = result.Table.DefaultView;
        _normalGrid.Visibility = Visibility.Collapsed;
        _transposedGrid.Visibility = Visibility.Visible;

        _banner.Root.Visibility = Visibility.Visible;
        _banner.Badge.Text = mode == ResultViewMode.Record ? Texts.RecordBadge : Texts.TransposeBadge;
        // For a transpose page at offset 100 holding 50 of 150 rows, the info reads 101–150 of
        // 150.
        _banner.Info.Text = result.IncludedRowCount == 0
            ? L.T("ViewMode_NoRows", "보여 줄 행이 없어요.")
            : mode == ResultViewMode.Record
                ? L.F("ViewMode_RecordInfo", "{0:N0}번째 행 / 전체 {1:N0}행 · 열 {2:N0}개",
                    result.PageOffset + 1, result.SourceRowTotal, result.SourceColumnNames.Count)
                : L.F("ViewMode_TransposeInfo", "{0:N0}–{1:N0}행 / 전체 {2:N0}행 · 열 {3:N0}개",
                    result.PageOffset + 1, result.PageOffset + result.IncludedRowCount, result.SourceRowTotal, result.SourceColumnNames.Count);
        _banner.PrevButton.IsEnabled = result.PageOffset > 0;
        _banner.NextButton.IsEnabled = result.Truncated;
        _banner.BackButton.Visibility = Visibility.Visible;
        _banner.RetryButton.Visibility = Visibility.Collapsed;
        _banner.FindBox.IsEnabled = true;
        // Re-applies the current find text to the freshly built table, so the search carries
        // across pages and refreshes.
        ApplyFind();
    }

    private void ShowFailure(ResultViewMode mode, string message)
    {
        _transposedGrid.ItemsSource = null;
        _transposedGrid.Visibility = Visibility.Collapsed;
        _normalGrid.Visibility = Visibility.Visible;
        _banner.Root.Visibility = Visibility.Visible;
        _banner.Badge.Text = mode == ResultViewMode.Record ? Texts.RecordBadge : Texts.TransposeBadge;
        _banner.Info.Text = L.F("ViewMode_BuildFailed", "보기를 만들지 못했어요 — {0}", message);
        _banner.PrevButton.IsEnabled = false;
        _banner.NextButton.IsEnabled = false;
        _banner.BackButton.Visibility = Visibility.Visible;
        _banner.RetryButton.Visibility = Visibility.Visible;
        _banner.FindBox.IsEnabled = false;
        _banner.FindResult.Text = string.Empty;
    }

    /// <summary>돌린 표에서 찾기 — 열 이름이나 값에 글이 든 줄(원본 열)만 남겨요.</summary>
    private void ApplyFind()
    {
        if (_current is null)
        {
            _banner.FindResult.Text = string.Empty;
            return;
        }
        var view = _current.Table.DefaultView;
        // Trimmed text; empty or whitespace-only input removes the filter and clears the count.
        var text = _banner.FindBox.Text?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            view.RowFilter = string.Empty;
            _banner.FindResult.Text = string.Empty;
            return;
        }
        // LIKE 와일드카드와 대괄호는 글자 그대로, 작은따옴표는 두 번.
        var pattern = string.Concat(text.Select(ch =>
            ch is '[' or ']' or '*' or '%' ? $"[{ch}]" : ch == '\'' ? "''" : ch.ToString()));
        // Every column is searched, including the column-name column, and any ']' in a column name
        // is doubled inside its brackets.
        var conditions = _current.Table.Columns.Cast<DataColumn>()
            .Select(c => $"[{c.ColumnName.Replace("]", "]]")}] LIKE '%{pattern}%'");
        try
        {
            // Shows the matching rows against all rows. If the filter expression is rejected, the
            // filter is cleared and the error text is shown in place of the count.
            view.RowFilter = string.Join(" OR ", conditions);
            _banner.FindResult.Text = L.F("ViewMode_FindCount", "{0} / {1}", view.Count, _current.Table.Rows.Count);
        }
        catch (Exception ex)
        {
            view.RowFilter = string.Empty;
            _banner.FindResult.Text = ex.Message;
        }
    }

    private void SyncToolbar(ResultViewMode mode)
    {
        _syncingToolbar = true;
        try
        {
            if (_toolbar.Normal is { } normal) normal.IsChecked = mode == ResultViewMode.Normal;
            if (_toolbar.Record is { } record) record.IsChecked = mode == ResultViewMode.Record;
            if (_toolbar.Transpose is { } transpose) transpose.IsChecked = mode == ResultViewMode.Transpose;
            if (_toolbar.Flip is { } flip) flip.IsChecked = mode != ResultViewMode.Normal;
        }
        finally
        {
            // Lowered in finally, so a throwing setter cannot leave later toggle clicks ignored.
            _syncingToolbar = false;
        }
    }

    /// <summary>
    /// Localized strings are looked up on every read rather than cached.
    /// </summary>
    private static class Texts
    {
        public static string ColumnHeader => L.T("ViewMode_ColumnHeader", "열");
        public static string Null => L.T("ViewMode_Null", "(NULL)");
        public static string RecordBadge => L.T("ViewMode_RecordBadge", "레코드");
        public static string TransposeBadge => L.T("ViewMode_TransposeBadge", "전치");
    }
}

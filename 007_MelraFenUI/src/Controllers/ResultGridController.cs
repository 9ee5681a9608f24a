/*
 * Handles the gestures on a result DataGrid: copying selected cells as tab-separated text, copying
 * column names, turning selected values into an IN clause for the editor, and saving the whole
 * result table as delimited text, Markdown or Excel. The host supplies callbacks at construction
 * for the current result table, the status line, editor insertion and an optional SQL dialect.
 * Cell values are read through each bound column's binding path, so typed values such as dates and
 * DBNull survive. Selected rows are ordered by their index in the grid's Items and columns by
 * DisplayIndex, so output follows what is on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using MelraFen.Core.Grid;
using MelraFen.Core.SqlBuilder;
using MelraFen.UI.Services;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Controllers;

/// <summary>
/// 		결과창 DataGrid 셀/행 제스처 — 복사·IN절·내보내기.
/// </summary>
public sealed class ResultGridController
{
    /// <summary>
    /// The grid whose selection and current cell drive every gesture here.
    /// </summary>
    private readonly DataGrid _grid;
    private readonly Window _owner;
    private readonly ResultExportService _export;
    /// <summary>
    /// Called fresh on each export, so it always sees the table the host holds at that moment; null
    /// means there is nothing to export.
    /// </summary>
    private readonly Func<System.Data.DataTable?> _resultData;
    private readonly Action<string> _setStatus;
    private readonly Action<string> _insertIntoEditor;
    /// <summary>
    /// Optional; when it is null, IN clauses go through the builder overload that takes no dialect.
    /// </summary>
    private readonly Func<MelraFen.Abstractions.ISqlDialect?>? _dialect;

    // 파이프(|) / 공백이 샘플 안에 있을 수 있어서 탭을 구분자로 써요.
    private const char CopyDelimiter = '\t';

    /// <summary>
    /// Every argument except dialect is required, and a null one throws ArgumentNullException here
    /// rather than failing later when a gesture runs.
    /// </summary>
    public ResultGridController(DataGrid grid,
                                Window owner,
                                ResultExportService export,
                                Func<System.Data.DataTable?> resultData,
                                Action<string> setStatus,
                                Action<string> insertIntoEditor,
                                Func<MelraFen.Abstractions.ISqlDialect?>? dialect = null)
    {
        _grid = grid ?? throw new ArgumentNullException(nameof(grid));
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _export = export ?? throw new ArgumentNullException(nameof(export));
        _resultData = resultData ?? throw new ArgumentNullException(nameof(resultData));
        _setStatus = setStatus ?? throw new ArgumentNullException(nameof(setStatus));
        _insertIntoEditor = insertIntoEditor ?? throw new ArgumentNullException(nameof(insertIntoEditor));
        _dialect = dialect;
    }

    // 현재 연결의 식별자 규약으로 IN절을 만들어요. 접속이 없으면 기본 규약.
    private (MelraFen.Abstractions.ISqlDialect? Dialect, string? Unsafe) TryGetDialect()
    {
        // With no provider there is no dialect and no reason text, so BuildInClause falls back to
        // the dialect-less builder.
        if (_dialect == null)
        {
            return (null, null);
        }

        // A NotSupportedException from the provider becomes a null dialect plus its message, which
        // BuildInClause shows in the over-limit warning; other exceptions propagate.
        try { return (_dialect(), null); }
        catch (NotSupportedException ex) { return (null, ex.Message); }
    }

    /// <summary>
    /// 		현재 셀 선택 (read-only).
    /// </summary>
    private List<DataGridCellInfo> SelectedCells(bool requireColumn = true)
    {
        // With requireColumn false, cells without a column are kept for counting; every other
        // caller uses the default, and that is why CopySelection can safely dereference Column.
        return _grid.SelectedCells
                    .Where(c => c.IsValid && (!requireColumn || c.Column != null))
                    .ToList();
    }

    /// <summary>
    /// Maps each item to its position in Items, which is the current on-screen order. Sorting by it
    /// makes the output independent of the order of SelectedCells.
    /// </summary>
    private Dictionary<object, int> RowOrder()
    {
        var order = new Dictionary<object, int>();
        for (int i = 0; i < _grid.Items.Count; i++)
        {
            order[_grid.Items[i]] = i;
        }
        return order;
    }

    /// <summary>
    /// 		선택 요약 — (행 수, 셀 수).
    /// </summary>
    public (int rows, int cells) SelectionSummary()
    {
        var cells = SelectedCells(requireColumn: false);
        // Rows are counted as distinct items. For example, two cells in one row plus one cell in
        // another row give (2, 3).
        var rowCount = cells.Select(c => c.Item).Distinct().Count();
        return (rowCount, cells.Count);
    }

    /// <summary>
    /// 		선택된 행(Ctrl/Shift 클릭한 것) 우선, 아무것도 없으면 전체 행.
    /// </summary>
    public IEnumerable<System.Data.DataRow> SelectedRowsOrAll(System.Data.DataTable table)
    {
        // Explicitly selected rows win. The table argument is only read when nothing is selected.
        if (_grid.SelectedItems.Count > 0)
        {
            return _grid.SelectedItems.Cast<System.Data.DataRowView>().Select(r => r.Row);
        }

        return table.Rows.Cast<System.Data.DataRow>();
    }

    /// <summary>
    /// 		셀 값이 실제 타입(DateTime 등)일 때 Text 는 비어 있어 복사·IN절이 빈 값이 됨.
    /// 		바인딩 경로로 원본(ColumnName) 값을 읽어요.
    /// </summary>
    public static string GetRawCellText(DataGridColumn column, object item)
    {
        // Null and DBNull both become "", so callers cannot tell a NULL from an empty string.
        var value = GetRawCellValue(column, item);
        return value == null || value == DBNull.Value ? "" : value.ToString() ?? "";
    }

    /// <summary>
    /// 		결과창 셀의 원본 타입 값 (날짜/숫자/DBNull 그대로). GetRawCellText 의 값 버전.
    /// </summary>
    public static object? GetRawCellValue(DataGridColumn column, object item)
    {
        // Only a DataRowView item shown through a bound column whose binding path names an
        // existing DataTable column yields a value; template columns and unknown paths give null.
        if (item is System.Data.DataRowView row
            && column is DataGridBoundColumn bound
            && bound.Binding is Binding binding
            && !string.IsNullOrEmpty(binding.Path?.Path))
        {
            var path = binding.Path.Path;
            if (row.Row.Table.Columns.Contains(path))
            {
                // The value is returned as stored: a DateTime stays a DateTime and a NULL stays
                // DBNull.
                return row[path];
            }
        }
        return null;
    }

    /// <summary>
    /// 		오른쪽 클릭 등으로 "현재 셀"이 있으면 그 셀의 컬럼명과 값을 돌려줘요.
    /// </summary>
    public bool TryGetCurrentCell(out string columnName, out object? value)
    {
        columnName = "";
        value = null;

        if (_grid.CurrentCell.Item is not System.Data.DataRowView row)
        {
            return false;
        }

        // Unlike GetRawCellValue, this looks the column up by its header text, so a header that
        // differs from the DataTable column name makes this return false.
        if (_grid.CurrentCell.Column?.Header is not string header)
        {
            return false;
        }

        if (!row.Row.Table.Columns.Contains(header))
        {
            return false;
        }

        columnName = header;
        value = row.Row[header];
        return true;
    }

    /// <summary>
    /// 		오른쪽 클릭 등으로 "현재 셀"이 있으면 그 행 번호(1부터)를 돌려줘요.
    /// 		DataGrid Items 인덱스 + 1 — 화면에 보이는 행 순서.
    /// </summary>
    public bool TryGetCurrentCellRowIndex(out int rowNumber)
    {
        rowNumber = -1;
        if (_grid.CurrentCell.Item is not System.Data.DataRowView rowView)
        {
            return false;
        }
        // The index is taken from Items, so it reflects the current sort; -1 means the row is not
        // in the view.
        int idx = _grid.Items.IndexOf(rowView);
        if (idx < 0)
        {
            return false;
        }
        // Converted to 1-based, so Items index 0 is reported as row 1.
        rowNumber = idx + 1;
        return true;
    }

    /// <summary>
    /// 		현재 셀 값을 편집기에 넣어요(복사하지 않음).
    /// </summary>
    public void InsertCurrentCellIntoEditor()
    {
        if (_grid.CurrentCell.Item is not System.Data.DataRowView rowView)
        {
            return;
        }
        var col = _grid.CurrentCell.Column;
        if (col == null)
        {
            return;
        }

        string text = GetRawCellText(col, rowView);
        // An empty text covers null, DBNull and real empty strings, and nothing is inserted in any
        // of these cases.
        if (string.IsNullOrEmpty(text))
        {
            _setStatus(L.T("Status_EmptyCell", "빈 셀이라 넣을 값이 없어요."));
            return;
        }

        _insertIntoEditor(text);
        _setStatus(L.F("Status_InsertedToEditor", "편집기에 삽입 — {0}", text));
    }

    /// <summary>
    /// 		선택된 셀을 복사. includeHeader=true 면 머리글 행 포함, wholeRow=true 면 표시 순서 전체 컬럼.
    /// </summary>
    public void CopySelection(bool includeHeader, bool wholeRow)
    {
        var cells = SelectedCells();
        if (cells.Count == 0)
        {
            _setStatus(L.T("Status_SelectCellsFirst", "복사할 셀을 먼저 선택하세요."));
            return;
        }

        // 선택에 걸린 직사각형을 채우되 실제로 선택하지 않은 셀은 빈 칸으로 남겨요.
        List<DataGridColumn> columns = wholeRow
            ? _grid.Columns
                .OrderBy(c => c.DisplayIndex)
                .ToList()
            : cells.Select(c => c.Column)
                .Distinct()
                .OrderBy(c => c.DisplayIndex)
                .ToList();

        var order = RowOrder();
        // Rows are sorted by their screen position; an item missing from the map sorts last via
        // int.MaxValue.
        var rows = cells.Select(c => c.Item).Distinct().OrderBy(r => order.TryGetValue(r, out var i) ? i : int.MaxValue).ToList();

        // Records which (row, column) pairs were actually selected. For example, selecting A1 and
        // B2 gives two lines, "a1\t" and "\tb2", with the unselected corners left blank.
        var picked = new HashSet<(object Row, DataGridColumn Col)>();
        foreach (var cell in cells)
        {
            picked.Add((cell.Item, cell.Column!));
        }

        var lines = new List<IEnumerable<string>>();
        if (includeHeader)
        {
            lines.Add(columns.Select(c => c.Header?.ToString() ?? "").ToList());
        }
        foreach (var row in rows)
        {
            // With wholeRow, every column is filled regardless of what was picked.
            lines.Add(columns.Select(col =>
                wholeRow || picked.Contains((row, col))
                    ? GetRawCellText(col, row)
                    : "").ToList());
        }

        var text = DelimitedTextBuilder.BuildFromRows(lines, CopyDelimiter);
        // If the builder returns empty text, the clipboard and the status line are both left
        // untouched.
        if (text.Length == 0)
        {
            return;
        }

        Clipboard.SetText(text);
        // The cell count is the number of selected cells, which can be less than rows × columns
        // when the selection has gaps.
        _setStatus(wholeRow
            ? L.F("Status_CopiedRows", "{0}행 복사", rows.Count)
            : L.F("Status_CopiedCells", "셀 {0}개 복사 ({1}행 × {2}열)", cells.Count, rows.Count, columns.Count));
    }

    /// <summary>
    /// 		현재 선택 셀이 속한 컬럼명만 콤마·공백으로 이어 클립보드에 올려요.
    /// 		쿼리조회에서 "컬럼 이름만 필요"한 흔한 상황 — 행 데이터까지 딸려오는 복사와 목적이 다름.
    /// </summary>
    public void CopyColumnNames()
    {
        // Gives one entry per distinct selected column, in display order, with empty headers
        // dropped.
        var columns = SelectedCells()
            .Select(c => c.Column)
            .Distinct()
            .OrderBy(c => c!.DisplayIndex)
            .Select(c => c!.Header?.ToString() ?? "")
            .Where(s => s.Length > 0)
            .ToList();

        if (columns.Count == 0)
        {
            _setStatus(L.T("Status_SelectCellsForColumnNames", "컬럼명을 복사하려면 해당 컬럼의 셀을 먼저 선택하세요."));
            return;
        }

        Clipboard.SetText(string.Join(", ", columns));
        _setStatus(L.F("Status_CopiedColumnNames", "컬럼명 {0}개 복사 — {1}", columns.Count, string.Join(", ", columns)));
    }

    /// <summary>
    ///     	선택한 셀 값으로 현재 접속의 식별자 규약 IN절을 만들어 편집기에 넣어요.
    /// </summary>
    public void BuildInClause()
    {
        var cells = SelectedCells();
        if (cells.Count == 0)
        {
            _setStatus(L.T("InClause_SelectFirst", "IN절을 만들려면 값 셀을 먼저 선택하세요."));
            return;
        }

        // 선택 셀이 여러 컬럼에 걸치면 선택된 셀이 가장 많은 컬럼만 써요.
        var column = cells
            .GroupBy(c => c.Column)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key.DisplayIndex)
            .First()
            .Key;

        // In the column pick above, ties go to the leftmost displayed column; for example, three
        // cells in A and three in B with A shown first picks A.
        var order = RowOrder();
        // Takes one typed value per distinct row of the chosen column, in screen order. Repeated
        // values are kept here; the builder reports them through DuplicateCount.
        var values = cells
            .Where(c => c.Column == column)
            .Select(c => c.Item)
            .Distinct()
            .OrderBy(r => order.TryGetValue(r, out var i) ? i : int.MaxValue)
            .Select(r => GetRawCellValue(column, r))
            .ToList();

        // If the header is null, the clause uses the literal placeholder name instead.
        var columnName = column.Header?.ToString() ?? "COLUMN_NAME";
        var (dialect, unsafeReason) = TryGetDialect();
        var result = dialect != null
            ? InClauseBuilder.Build(dialect, columnName, values, 10)
            : InClauseBuilder.Build(columnName, values, 10);

        // A zero value count has two messages: NullCount tells an all-NULL selection apart from no
        // usable values at all.
        if (result.ValueCount == 0)
        {
            _setStatus(result.NullCount > 0
                ? L.F("InClause_AllNull", "{0} — 고른 셀이 전부 NULL이라 IN절을 만들 수 없어요.", columnName)
                : L.T("InClause_NoValues", "IN절에 넣을 값이 없어요."));
            return;
        }

        _insertIntoEditor(result.Sql);

        var details = new List<string> { L.F("InClause_ValueCount", "값 {0}개", result.ValueCount) };
        if (result.NullCount > 0)
        {
            details.Add(L.F("InClause_NullSkipped", "NULL {0}개 제외", result.NullCount));
        }
        if (result.DuplicateCount > 0)
        {
            details.Add(L.F("InClause_DupRemoved", "중복 {0}개 정리", result.DuplicateCount));
        }
        // With a dialect, the warning quotes the builder's MaxItems. Without one, it shows the
        // provider's reason, or the no-connection text, together with the value count.
        if (result.ExceedsOracleLimit)
        {
            details.Add(dialect != null
                ? L.F("InClause_OverLimitVendor", "⚠ 이 DB 는 IN 목록을 {0}개까지만 받아요", result.MaxItems)
                : L.F("InClause_OverLimitUnknown", "⚠ 이 DB 의 IN 목록 한계를 몰라요 ({0}) — 값이 {1}개예요", unsafeReason ?? L.T("InClause_NoConnection", "접속 없음"), result.ValueCount));
        }

        _setStatus(L.F("InClause_Status", "IN절 생성 — {0}: {1}", columnName, string.Join(" · ", details)));
    }

    /// <summary>
    /// The caller passes the delimiter, extension and dialog filter, so one method serves every
    /// delimited format. It always exports the whole result table, not the selection. An empty
    /// table shows a message instead of a dialog, and a cancelled dialog saves nothing.
    /// </summary>
    public void ExportResult(char delimiter, string ext, string filter)
    {
        var table = _resultData();
        if (table == null || table.Rows.Count == 0)
        {
            MessageBox.Show(_owner, L.T("Export_NoData", "내보낼 데이터가 없습니다."), L.T("Export_Title", "내보내기"));
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = L.T("Export_SaveDialogTitle", "결과 내보내기"),
            Filter = filter,
            FileName = ResultExportService.DefaultFileName() + "." + ext,
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        _export.SaveText(DelimitedTextBuilder.Build(table, delimiter, true), dlg.FileName);
        _setStatus(L.F("Export_Done", "내보내기 완료: {0:N0}행 → {1}", table.Rows.Count, dlg.FileName));
    }

    /// <summary>
    /// 		Markdown 표 내보내기.
    /// </summary>
    public void ExportMarkdown()
    {
        // Follows the same empty-check, dialog, save and status sequence as ExportResult, with a
        // Markdown table as the text.
        var table = _resultData();
        if (table == null || table.Rows.Count == 0)
        {
            MessageBox.Show(_owner, L.T("Export_NoData", "내보낼 데이터가 없습니다."), L.T("Export_Md_Title", "Markdown 내보내기"));
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = L.T("Export_Md_SaveDialogTitle", "Markdown 테이블 저장"),
            Filter = L.T("Export_Md_Filter", "Markdown 파일 (*.md)|*.md|텍스트 파일 (*.txt)|*.txt"),
            FileName = ResultExportService.DefaultFileName() + ".md",
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        _export.SaveText(MarkdownTableBuilder.Build(table), dlg.FileName);
        _setStatus(L.F("Export_Md_Done", "Markdown 내보내기 완료: {0:N0}행 → {1}", table.Rows.Count, dlg.FileName));
    }

    /// <summary>
    ///     	결과를 .xlsx(Excel)로 저장.
    /// </summary>
    public void ExportExcel()
    {
        var table = _resultData();
        if (table == null || table.Rows.Count == 0)
        {
            MessageBox.Show(_owner, L.T("Export_NoData", "내보낼 데이터가 없습니다."), L.T("Export_Xls_Title", "Excel 내보내기"));
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = L.T("Export_Xls_Title", "Excel 내보내기"),
            Filter = L.T("Export_Xls_Filter", "Excel 파일 (*.xlsx)|*.xlsx"),
            FileName = ResultExportService.DefaultFileName() + ".xlsx",
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // The workbook is saved with a single sheet named "결과".
        _export.SaveExcel(table, dlg.FileName, "결과");
        _setStatus(L.F("Export_Xls_Done", "Excel 내보내기 완료: {0:N0}행 → {1}", table.Rows.Count, dlg.FileName));
    }
}

/*
 * Writes query results out as files: DataTable contents into Excel workbooks through ClosedXML,
 * and plain text as UTF-8 with a byte order mark. Both workbook methods put the column names in a
 * bold first row, write data from row 2 on, and fit the column widths to their contents before
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using ClosedXML.Excel;

namespace MelraFen.UI.Services;

public class ResultExportService
{
    /// <summary>단일 시트(레거시)</summary>
    public void SaveExcel(DataTable dt, string filePath, string sheetName = "결과")
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(sheetName);

        for (int c = 0; c < dt.Columns.Count; c++)
            ws.Cell(1, c + 1).Value = dt.Columns[c].ColumnName;

        for (int r = 0; r < dt.Rows.Count; r++)
            for (int c = 0; c < dt.Columns.Count; c++)
                ws.Cell(r + 2, c + 1).Value = dt.Rows[r][c]?.ToString() ?? "";

        ws.Row(1).Style.Font.Bold = true;
        ws.Columns().AdjustToContents();
        wb.SaveAs(filePath);
    }

    /// <summary>다중 시트</summary>
    public void SaveExcelSheets(IReadOnlyList<(string SheetName, DataTable Data)> sheets, string filePath)
    {
        using var wb = new XLWorkbook();
        foreach (var (sheetName, dt) in sheets)
        {
            var ws = wb.Worksheets.Add(sheetName);
            for (int c = 0; c < dt.Columns.Count; c++)
                ws.Cell(1, c + 1).Value = dt.Columns[c].ColumnName;

            for (int r = 0; r < dt.Rows.Count; r++)
            {
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    var cell = ws.Cell(r + 2, c + 1);
                    var val = dt.Rows[r][c];
                    // long, int, double and DateTime keep their type in the cell. null and DBNull
                    // give an empty cell, and any other type, decimal included, is written as
                    // text.
                    if (val is null || val is DBNull) cell.Value = "";
                    else if (val is long l) cell.Value = l;
                    else if (val is int i) cell.Value = i;
                    else if (val is double d) cell.Value = d;
                    else if (val is DateTime dt2) cell.Value = dt2;
                    else cell.Value = val.ToString() ?? "";
                }
            }
            ws.Row(1).Style.Font.Bold = true;
            ws.Columns().AdjustToContents();
        }
        wb.SaveAs(filePath);
    }

    /// <summary>
    /// Passing true makes the encoding write a byte order mark at the start of the file, and an
    /// existing file is overwritten.
    /// </summary>
    public void SaveText(string content, string filePath)
        => File.WriteAllText(filePath, content, new UTF8Encoding(true));

    /// <summary>
    /// Builds a base name without an extension from the local time to the second, in the form
    /// result_yyyyMMdd_HHmmss.
    /// </summary>
    public static string DefaultFileName() => $"result_{DateTime.Now:yyyyMMdd_HHmmss}";
}

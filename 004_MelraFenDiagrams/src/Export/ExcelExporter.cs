/*
 * Writes a PL/SQL object's table accesses and procedure calls into a two-sheet Excel workbook
 * saved at filePath. ExportTableInOut puts a title block from WriteHeader on the first sheet, then
 * a styled header row, then one row per table access coloured by read or write. The second sheet
 * lists procedure calls from row 2. Columns on both sheets are autosized just before saving.
 */
using ClosedXML.Excel;
using MelraFen.Core.ObjectParser;

namespace MelraFen.Diagrams.Export;

public class ExcelExporter
{
    public void ExportTableInOut(PlSqlObject obj, string filePath)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("TABLE IN_OUT");
        WriteHeader(ws, obj.Name, obj.Type.ToString());
        // Data starts at row 4: WriteHeader fills rows 1 and 2, and row 3 stays blank as a spacer.
        int row = 4;
        ws.Cell(row, 1).Value = "구분"; ws.Cell(row, 2).Value = "테이블명";
        ws.Cell(row, 3).Value = "접근유형"; ws.Cell(row, 4).Value = "라인번호";
        StyleHeaderRow(ws.Row(row));
        row++;
        // Sorting by the enum orders rows by its underlying values, then alphabetically by table
        // name within each access type.
        foreach (var t in obj.TableAccesses.OrderBy(t => t.AccessType).ThenBy(t => t.TableName))
        {
            // Every access type other than Select is labelled OUT.
            bool isRead = t.AccessType == TableAccessType.Select;
            ws.Cell(row, 1).Value = isRead ? "IN (읽기)" : "OUT (쓰기)";
            ws.Cell(row, 2).Value = t.TableName;
            // The access type's enum name is uppercased; for example, Select becomes SELECT.
            ws.Cell(row, 3).Value = t.AccessType.ToString().ToUpper();
            ws.Cell(row, 4).Value = t.LineNumber;
            ws.Cell(row, 1).Style.Font.FontColor = isRead ? XLColor.FromHtml("#89DCEB") : XLColor.FromHtml("#FAB387");
            row++;
        }
        var ws2 = wb.Worksheets.Add("프로시저 호출");
        ws2.Cell(1, 1).Value = "호출 대상"; ws2.Cell(1, 2).Value = "패키지";
        ws2.Cell(1, 3).Value = "프로시저/함수"; ws2.Cell(1, 4).Value = "라인번호";
        StyleHeaderRow(ws2.Row(1));
        int r2 = 2;
        // Calls are written in the order the object supplies them, with no sorting or
        // de-duplication.
        foreach (var c in obj.ProcedureCalls)
        {
            ws2.Cell(r2, 1).Value = c.FullName; ws2.Cell(r2, 2).Value = c.PackageName;
            ws2.Cell(r2, 3).Value = c.ProcedureName; ws2.Cell(r2, 4).Value = c.LineNumber;
            r2++;
        }
        // Autosizing runs after all rows are written so column widths reflect the longest values.
        ws.Columns().AdjustToContents();
        ws2.Columns().AdjustToContents();
        wb.SaveAs(filePath);
    }

    private static void WriteHeader(IXLWorksheet ws, string name, string type)
    {
        ws.Cell(1, 1).Value = $"[{type}] {name} — TABLE IN/OUT 명세서";
        ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 14;
        // The timestamp uses local time at minute precision.
        ws.Cell(2, 1).Value = $"생성일시: {DateTime.Now:yyyy-MM-dd HH:mm}";
        ws.Cell(2, 1).Style.Font.FontColor = XLColor.Gray;
    }

    private static void StyleHeaderRow(IXLRow row)
    {
        row.Style.Font.Bold = true;
        row.Style.Fill.BackgroundColor = XLColor.FromHtml("#2E2E42");
        row.Style.Font.FontColor = XLColor.FromHtml("#4EC9B0");
        row.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
    }
}

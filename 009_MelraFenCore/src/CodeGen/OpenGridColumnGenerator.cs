/*
 * Builds JavaScript source that declares a `columns` array for an OPEN_GRID table, with one object
 * literal per column. For each column it picks the field id according to the case options and
 * derives the type, alignment, number format, editor and pixel width from the Oracle data type and
 * length. The header is the normalized column comment, or the column name when that is empty.
 * Every embedded string value passes through `CommentTextSanitizer.ForJsString`. The output ends
 * with a commented-out example of constructing the grid.
 */
using System.Text;
using MelraFen.Core.Models;

namespace MelraFen.Core.CodeGen;

/// <summary>
/// OPEN_GRID 컬럼 정의 생성기. 컬럼명 규칙:
///   기본: ColumnName 소문자 (예: USER_ID → user_id)
///   camelCase 옵션: camelCase (예: USER_ID → userId)
///   UPPER 옵션: ColumnName 대문자 (예: USER_ID → USER_ID)
/// </summary>
public static class OpenGridColumnGenerator
{
    public static string Generate(string tableName, List<ColumnInfo> cols,
                                  bool useCamelCase = false,
                                  bool useUpperCase = false)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"// OPEN_GRID v1.4.0 columns — [{tableName}]");
        sb.AppendLine("const columns = [");

        for (int i = 0; i < cols.Count; i++)
        {
            var c       = cols[i];
            var colId   = ColId(c, useCamelCase, useUpperCase);
            // The last element gets no trailing comma; with three columns, i = 0 and 1 get one and
            // i = 2 does not. An empty list yields "const columns = [" followed directly by "];".
            var comma   = i < cols.Count - 1 ? "," : "";
            var (type, align, format, editor) = Derive(c);
            // 컬럼에 [주석] 이 있으면 화면 헤더에 주석, 없으면 컬럼명을 폴백.
            // 주석은 정규화 후 JS 문자열로 안전하도록 이스케이프 적용.
            var norm       = CommentTextSanitizer.Normalize(c.Comment);
            var headerText = string.IsNullOrEmpty(norm) ? c.ColumnName : norm;

            var parts = new List<string>
            {
                $"field: \"{JsStr(colId)}\"",
                $"header: \"{JsStr(headerText)}\"",
                $"width: {ColWidth(c)}",
                $"type: \"{type}\"",
            };
            // Keys with null values are left out, so string columns have neither align nor format,
            // and date columns have align but no format.
            if (align  is not null) parts.Add($"align: \"{align}\"");
            if (format is not null) parts.Add($"format: \"{JsStr(format)}\"");
            parts.Add($"editor: \"{editor}\"");

            sb.AppendLine($"    {{ {string.Join(", ", parts)} }}{comma}");
        }

        sb.AppendLine("];");
        sb.AppendLine();
        sb.AppendLine("// const grid = new OpenGrid(document.getElementById(\"gridWrap\"), {");
        sb.AppendLine("//   columns, data: [], height: 400,");
        sb.AppendLine("//   sortable: true, editable: false, resizable: true, columnReorder: true,");
        sb.AppendLine("// });");
        return sb.ToString();
    }

    private static (string type, string? align, string? format, string editor)
        Derive(ColumnInfo c) => c.DataType switch
    {
        "NUMBER" when c.DataScale is > 0 => ("number", "right", "#,##0.00", "number"),
        "NUMBER"                          => ("number", "right", "#,##0",    "number"),
        "DATE" or "TIMESTAMP"             => ("date",   "center", null,      "date"),
        _                                 => ("string", null,     null,      "text"),
    };

    private static string ColId(ColumnInfo c, bool useCamelCase, bool useUpperCase)
    {
        // camelCase wins when both flags are set, so useUpperCase is ignored in that case.
        if (useCamelCase) return OracleTypeMapper.ToCamelCase(c.ColumnName);
        if (useUpperCase) return c.ColumnName.ToUpper();
        return c.ColumnName.ToLower();
    }

    private static int ColWidth(ColumnInfo c) => c.DataType switch
    {
        "NUMBER"               => 80,
        "DATE" or "TIMESTAMP"  => 110,
        _ when c.DataLength <= 10 => 70,
        _ when c.DataLength <= 30 => 100,
        _ when c.DataLength <= 100 => 130,
        _                         => 160,
    };

    private static string JsStr(string s) => CommentTextSanitizer.ForJsString(s);
}

/*
 * Converts chosen DataTable rows into clipboard text in one of five formats. ConvertRows lists the
 * rows once and picks a writer by format. The CSV, INSERT and JSON writers walk every column in
 * table order for each row and pass each cell to Quote, SqlVal or JsonVal for escaping, while
 * Markdown goes to MarkdownTableBuilder.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using MelraFen.Core.Grid;

namespace MelraFen.UI.Services;

/// <summary>
/// Transforma filas seleccionadas del grid al formato de copia elegido.
/// </summary>
public static class SmartCopyService
{
    public enum CopyFormat { Csv, Tsv, Insert, Markdown, Json }

    public static string ConvertRows(DataTable table, System.Collections.Generic.IEnumerable<DataRow> rows,
        CopyFormat format, string? tableName = null)
    {
        var list = rows.ToList();
        // A null table name gives INSERT statements with the placeholder TABLE_NAME, and a value
        // outside the enum falls back to comma-separated output.
        return format switch
        {
            CopyFormat.Csv      => ToCsv(table, list, ','),
            CopyFormat.Tsv      => ToCsv(table, list, '\t'),
            CopyFormat.Insert   => ToInsert(table, list, tableName ?? "TABLE_NAME"),
            CopyFormat.Markdown => ToMarkdown(table, list),
            CopyFormat.Json     => ToJson(table, list),
            _ => ToCsv(table, list, ',')
        };
    }

    /// <summary>
    /// Serves both CSV and TSV: a header line of column names, then one line per row, with null
    /// cells written as empty fields.
    /// </summary>
    private static string ToCsv(DataTable table, System.Collections.Generic.List<DataRow> rows, char sep)
    {
        var sb = new StringBuilder();
        var cols = table.Columns.Cast<DataColumn>().ToList();
        sb.AppendLine(string.Join(sep, cols.Select(c => Quote(c.ColumnName, sep))));
        foreach (var row in rows)
            sb.AppendLine(string.Join(sep, cols.Select(c => Quote(row[c]?.ToString() ?? "", sep))));
        // TrimEnd drops the line break left after the last row.
        return sb.ToString().TrimEnd();
    }

    private static string ToInsert(DataTable table, System.Collections.Generic.List<DataRow> rows, string tableName)
    {
        var sb = new StringBuilder();
        var cols = table.Columns.Cast<DataColumn>().ToList();
        var colList = string.Join(", ", cols.Select(c => c.ColumnName));
        foreach (var row in rows)
        {
            var vals = string.Join(", ", cols.Select(c => SqlVal(row[c])));
            sb.AppendLine($"INSERT INTO {tableName} ({colList}) VALUES ({vals});");
        }
        return sb.ToString().TrimEnd();
    }

    private static string ToMarkdown(DataTable table, System.Collections.Generic.List<DataRow> rows)
        => MarkdownTableBuilder.Build(table, rows).TrimEnd();

    private static string ToJson(DataTable table, System.Collections.Generic.List<DataRow> rows)
    {
        var sb = new StringBuilder("[");
        bool first = true;
        var cols = table.Columns.Cast<DataColumn>().ToList();
        foreach (var row in rows)
        {
            // The comma goes before each object after the first, so no trailing comma appears;
            // with no rows the result is just the two brackets on separate lines.
            if (!first) sb.Append(',');
            sb.AppendLine();
            sb.Append("  {");
            sb.Append(string.Join(", ", cols.Select(c => $"\"{c.ColumnName}\": {JsonVal(row[c])}")));
            sb.Append('}');
            first = false;
        }
        sb.AppendLine();
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// A field is quoted, with inner quotes doubled, only when it holds the separator, a quote or a
    /// newline, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string s, char sep)
        => s.Contains(sep) || s.Contains('"') || s.Contains('\n') ? $"\"{s.Replace("\"", "\"\"")}\"" : s;

    private static string SqlVal(object? v)
    {
        if (v == null || v == DBNull.Value) return "NULL";
        if (v is string s) return $"'{s.Replace("'", "''")}'";
        // The F specifiers drop trailing zero digits of the fraction.
        if (v is DateTime dt) return $"'{dt.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture)}'";
        return v.ToString() ?? "NULL";
    }

    private static string JsonVal(object? v)
    {
        if (v == null || v == DBNull.Value) return "null";
        if (v is string s) return $"\"{s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t")}\"";
        if (v is bool b) return b ? "true" : "false";
        var inv = Convert.ToString(v, CultureInfo.InvariantCulture);
        // A value whose invariant text parses as a finite double, such as 3.5m giving 3.5, is
        // written bare; NaN, infinities and other values fall through to a quoted string.
        if (double.TryParse(inv, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)) return inv!;
        return $"\"{v}\"";
    }
}

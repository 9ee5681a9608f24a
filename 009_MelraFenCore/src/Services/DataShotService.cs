/*
 * Runs one query and writes its rows to a file as CSV, as INSERT statements, or as an Excel sheet.
 * ExportAsync executes the SQL, requires a table result, then runs the chosen writer on a worker
 * thread through Task.Run. Each writer reports progress every 1,000 rows. A writer checks
 * cancellation before each row and stops there, still leaving a file that holds the rows written
 * so far.
 */
using System.Data;
using System.Globalization;
using MelraFen.Core.Connection;
using ClosedXML.Excel;

namespace MelraFen.Core.Services;

/// <summary>
/// DataShot 서비스: SQL 쿼리 결과를 CSV / INSERT문 / Excel로 내보냄
/// </summary>
public class DataShotService : IDataShotService
{
    public async Task ExportAsync(
        string sql,
        ExportFormat format,
        string filePath,
        IOracleSession session,
        string? tableName = null,
        IProgress<(int done, string msg)>? progress = null,
        CancellationToken ct = default)
    {
        // Both early reports pass 0 as the done count; row counts start once writing begins.
        progress?.Report((0, "쿼리 실행 중..."));

        var result = await session.ExecuteAsync(sql, ct);
        DataTable data = QueryFailureGuard.RequireTable(result, "내보낼 데이터");

        progress?.Report((0, $"{data.Rows.Count}행 내보내는 중..."));

        await Task.Run(() =>
        {
            // A format outside these three cases writes no file.
            switch (format)
            {
                case ExportFormat.Csv:
                    ExportCsv(data, filePath, progress, ct);
                    break;
                case ExportFormat.InsertSql:
                    // With no table name, INSERTs target TABLE_NAME and the Excel sheet is named
                    // Sheet1.
                    ExportInsertSql(data, filePath, tableName ?? "TABLE_NAME", progress, ct);
                    break;
                case ExportFormat.Excel:
                    ExportExcel(data, filePath, tableName ?? "Sheet1", progress, ct);
                    break;
            }
        }, ct);
    }

    /// <summary>CSV 내보내기 — 1행씩 스트림 쓰기</summary>
    private static void ExportCsv(DataTable data, string path,
        IProgress<(int, string)>? prog, CancellationToken ct)
    {
        // Encoding.UTF8 makes the StreamWriter start the file with a UTF-8 byte order mark.
        using var writer = new StreamWriter(path, append: false, System.Text.Encoding.UTF8);
        var cols = data.Columns.Cast<DataColumn>().ToList();

        // 헤더
        writer.WriteLine(string.Join(",", cols.Select(c => QuoteCsv(c.ColumnName))));

        // 데이터 (1행씩 스트림 쓰기)
        int count = 0;
        foreach (DataRow row in data.Rows)
        {
            if (ct.IsCancellationRequested) break;
            // DBNull writes as an empty field; other values use their current-culture ToString.
            writer.WriteLine(string.Join(",", cols.Select(c => QuoteCsv(row[c]?.ToString() ?? ""))));
            // Progress is reported at 1,000, 2,000 and so on; a final partial count such as 2,345
            // is not reported.
            if (++count % 1000 == 0)
                prog?.Report((count, $"{count}행 저장 중..."));
        }
    }

    /// <summary>INSERT SQL 내보내기 — 1행씩 스트림 쓰기</summary>
    private static void ExportInsertSql(DataTable data, string path, string table,
        IProgress<(int, string)>? prog, CancellationToken ct)
    {
        using var writer = new StreamWriter(path, append: false, System.Text.Encoding.UTF8);
        var cols = data.Columns.Cast<DataColumn>().ToList();
        // Column names are written into the INSERT column list unquoted.
        var colList = string.Join(", ", cols.Select(c => c.ColumnName));

        int count = 0;
        foreach (DataRow row in data.Rows)
        {
            if (ct.IsCancellationRequested) break;
            var vals = string.Join(", ", cols.Select(c =>
            {
                var v = row[c];
                // Numbers are written unquoted and dates as TO_TIMESTAMP, both in the invariant
                // culture; other non-null values are written as quoted strings.
                if (v == null || v == DBNull.Value) return "NULL";
                // Seven fractional digits in the format match the FF7 mask, so the full DateTime
                // precision is kept.
                if (v is DateTime d)
                    return "TO_TIMESTAMP('" + d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture)
                        + "', 'YYYY-MM-DD HH24:MI:SS.FF7')";
                // NaN and infinite doubles or floats fail the finite checks and are written as
                // quoted strings instead of bare numbers.
                if (v is decimal || v is double x && double.IsFinite(x) || v is float f && float.IsFinite(f) || v is int || v is long || v is short || v is byte)
                    return Convert.ToString(v, CultureInfo.InvariantCulture)!;
                return "'" + Convert.ToString(v, CultureInfo.InvariantCulture)!.Replace("'", "''") + "'";
            }));
            // Each row becomes one INSERT statement on its own line, ending in a semicolon.
            writer.WriteLine($"INSERT INTO {table} ({colList}) VALUES ({vals});");
            if (++count % 1000 == 0)
                prog?.Report((count, $"{count}행 저장 중..."));
        }
    }

    /// <summary>Excel 내보내기 (ClosedXML)</summary>
    private static void ExportExcel(DataTable data, string path, string sheet,
        IProgress<(int, string)>? prog, CancellationToken ct)
    {
        // The whole workbook is built in memory and written to disk once, by SaveAs at the end.
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(sheet);
        var cols = data.Columns.Cast<DataColumn>().ToList();

        for (int c = 0; c < cols.Count; c++)
            ws.Cell(1, c + 1).Value = cols[c].ColumnName;

        int rowIdx = 2;
        foreach (DataRow row in data.Rows)
        {
            if (ct.IsCancellationRequested) break;
            for (int c = 0; c < cols.Count; c++)
                ws.Cell(rowIdx, c + 1).Value = row[cols[c]]?.ToString() ?? "";
            // rowIdx - 1 is the number of data rows written, including the current one, so reports
            // land at 1,000, 2,000 and so on.
            if ((rowIdx - 1) % 1000 == 0)
                prog?.Report((rowIdx - 1, $"{rowIdx - 1}행 저장 중..."));
            rowIdx++;
        }

        wb.SaveAs(path);
    }

    /// <summary>
    /// A field is quoted only if it contains a comma, a quote or a newline, with inner quotes
    /// doubled: a"b becomes "a""b".
    /// </summary>
    private static string QuoteCsv(string s)
        => s.Contains(',') || s.Contains('"') || s.Contains('\n')
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
}

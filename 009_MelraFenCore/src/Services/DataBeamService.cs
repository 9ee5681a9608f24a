/*
 * Previews or imports a CSV or Excel file into a database table. The reader is chosen by file
 * extension: .xlsx and .xls go through ExcelDataReader on the first sheet, with its first row as
 * headers. Any other file is parsed as comma-separated text whose first line holds the headers.
 * Import loads every row as a header-to-string dictionary and sends one INSERT per row. A failing
 * row is counted and logged without stopping the run; only cancellation aborts it.
 */
using System.Data;
using System.Text;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Security;
using ExcelDataReader;

namespace MelraFen.Core.Services;

public class DataBeamService : IDataBeamService
{
    /// <summary>
    /// The read runs on the thread pool because both readers do synchronous file I/O.
    /// </summary>
    public async Task<ImportPreview> ReadPreviewAsync(string filePath, int previewRows = 10,
        CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            // ToLowerInvariant makes .XLSX match too; a file with no extension falls through to
            // the CSV reader.
            return ext is ".xlsx" or ".xls"
                ? ReadExcelPreview(filePath, previewRows)
                : ReadCsvPreview(filePath, previewRows);
        }, ct);
    }

    public async Task<ImportResult> ImportAsync(
        string filePath, string targetTable,
        IReadOnlyList<ColumnMapping> mappings,
        IOracleSession session,
        IProgress<(int, int)>? progress = null,
        CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(targetTable);

        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        var rows = ext is ".xlsx" or ".xls"
            ? ReadAllExcelRows(filePath)
            : ReadAllCsvRows(filePath);

        var included = mappings.Where(m => m.IsIncluded).ToList();
        foreach (var ch in included) SqlIdentifierGuard.ValidateQualified(ch.TargetColumn);
        var colList = string.Join(", ", included.Select(m => m.TargetColumn));

        int inserted = 0, skipped = 0;
        var errors = new List<string>();
        int total = rows.Count;

        for (int i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is 1-based and sent before the insert, so the last report is (total, total)
            // even when that row fails.
            progress?.Report((i + 1, total));

            try
            {
                // SQL 인젝션 방지: 리터럴은 단일 인용부호 escape.
                var vals = included.Select(m =>
                {
                    // A missing source column falls back to DefaultValue, and an empty or null
                    // value becomes NULL. For example, O'Brien is sent as 'O''Brien'.
                    var v = rows[i].TryGetValue(m.SourceColumn, out var sv) ? sv : m.DefaultValue;
                    return string.IsNullOrEmpty(v) ? "NULL" : $"'{v.Replace("'", "''")}'";
                });

                var sql = $"INSERT INTO {targetTable} ({colList}) VALUES ({string.Join(", ", vals)})";
                var exec = await session.ExecuteAsync(sql, ct);
                // A failed execution does not throw; it is counted as skipped with the session's
                // message, like an exception below.
                if (exec.IsSuccess) inserted++;
                else { skipped++; errors.Add($"Row {i + 1}: {exec.ErrorMessage}"); }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                skipped++;
                errors.Add($"Row {i + 1}: {ex.Message}");
            }
        }

        // Success means no row produced an error. An empty file gives success with zero inserted.
        return new ImportResult(errors.Count == 0, inserted, skipped, errors.AsReadOnly());
    }

    private static ImportPreview ReadExcelPreview(string path, int maxRows)
    {
        // Registers the code-page encodings ExcelDataReader needs to read .xls files.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var dataSet = reader.AsDataSet(new ExcelDataSetConfiguration
        {
            ConfigureDataTable = _ => new ExcelDataTableConfiguration { UseHeaderRow = true }
        });

        var dt = dataSet.Tables[0];
        var cols = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList()
            .AsReadOnly();

        // Clone copies only the schema, so the preview keeps at most maxRows rows, although the
        // whole sheet has been loaded.
        var clone = dt.Clone();
        for (int i = 0; i < Math.Min(maxRows, dt.Rows.Count); i++)
            clone.ImportRow(dt.Rows[i]);

        return new ImportPreview(clone, cols);
    }

    private static ImportPreview ReadCsvPreview(string path, int maxRows)
    {
        // Reads the header plus up to maxRows data lines and leaves the rest of the file unread.
        var lines = File.ReadLines(path).Take(maxRows + 1).ToList();
        if (lines.Count == 0) return new ImportPreview(new DataTable(), Array.Empty<string>());

        var headers = ParseCsvLine(lines[0]);
        var dt = new DataTable();
        foreach (var h in headers) dt.Columns.Add(h);

        foreach (var line in lines.Skip(1))
        {
            var vals = ParseCsvLine(line);
            var row = dt.NewRow();
            // Cells past the end of a short line stay empty, and fields beyond the header count
            // are dropped.
            for (int i = 0; i < Math.Min(headers.Count, vals.Count); i++)
                row[i] = vals[i];
            dt.Rows.Add(row);
        }

        return new ImportPreview(dt, headers.AsReadOnly());
    }

    private static List<Dictionary<string, string>> ReadAllExcelRows(string path)
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var dataSet = reader.AsDataSet(new ExcelDataSetConfiguration
        {
            ConfigureDataTable = _ => new ExcelDataTableConfiguration { UseHeaderRow = true }
        });
        var dt = dataSet.Tables[0];
        var cols = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        // Every cell becomes a string; a DBNull cell gives an empty string, which the import then
        // sends as NULL.
        return dt.Rows.Cast<DataRow>()
            .Select(r => cols.ToDictionary(c => c, c => r[c]?.ToString() ?? ""))
            .ToList();
    }

    private static List<Dictionary<string, string>> ReadAllCsvRows(string path)
    {
        var lines = File.ReadAllLines(path);
        if (lines.Length == 0) return new List<Dictionary<string, string>>();

        var headers = ParseCsvLine(lines[0]);
        return lines.Skip(1).Select(line =>
        {
            var vals = ParseCsvLine(line);
            // Missing trailing fields become empty strings. A repeated header makes ToDictionary
            // throw before any insert runs.
            return headers.Select((h, i) => (h, i < vals.Count ? vals[i] : ""))
                .ToDictionary(x => x.Item1, x => x.Item2);
        }).ToList();
    }

    /// <summary>
    /// Splits on commas outside double quotes and drops the quote characters, so x,"1,2",y gives x,
    /// 1,2 and y.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        bool inQuote = false;
        foreach (char c in line)
        {
            if (c == '"') { inQuote = !inQuote; continue; }
            if (c == ',' && !inQuote) { result.Add(current.ToString()); current.Clear(); continue; }
            current.Append(c);
        }
        // The last field has no trailing comma after it, so it is added here; a line ending in a
        // comma yields a final empty field.
        result.Add(current.ToString());
        return result;
    }
}

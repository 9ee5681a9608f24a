/*
 * Stores query results in a "MelraFen/results" folder under the user's application-data folder, as
 * two files per result named by its id: a JSON metadata record and a CSV of the table. Saving
 * writes the metadata first and the CSV second. Listing reads only the JSON files and sorts them
 * newest first. Loading rebuilds a DataTable from the CSV alone, and deleting removes whichever of
 * the two files exist.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Data;
using System.Threading;
using MelraFen.Abstractions;

namespace MelraFen.Core.Services;

public class ResultVaultService : IResultVaultService
{
    private static readonly string _baseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MelraFen", "results");

    public async Task<SavedResult> SaveResultAsync(string name, DataTable data, string sql, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_baseDir);
        // The "N" format gives 32 hex digits with no hyphens, which is used directly as the file
        // name stem.
        var id = Guid.NewGuid().ToString("N");
        var saved = new SavedResult(id, name, sql, DateTime.Now, data.Rows.Count);
        var jsonPath = Path.Combine(_baseDir, id + ".json");
        var csvPath = Path.Combine(_baseDir, id + ".csv");

        // The JSON is written before the CSV, so if the CSV write throws or is cancelled, the
        // metadata file stays and List still reports the entry.
        var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(saved);
        await File.WriteAllBytesAsync(jsonPath, jsonBytes, ct);
        await WriteCsvAsync(csvPath, data, ct);

        return saved;
    }

    public async Task<IReadOnlyList<SavedResult>> ListAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(_baseDir);
        var results = new List<SavedResult>();
        // Only metadata is read here; the row count comes from the saved record, not the CSV.
        foreach (var file in Directory.EnumerateFiles(_baseDir, "*.json"))
        {
            ct.ThrowIfCancellationRequested();
            // Any exception while reading or deserialising one file skips that file, and listing
            // continues with the rest.
            try
            {
                var bytes = await File.ReadAllBytesAsync(file, ct);
                var saved = JsonSerializer.Deserialize<SavedResult>(bytes);
                if (saved != null) results.Add(saved);
            }
            catch { /* ignore corrupt */ }
        }
        // SavedAt is local time from DateTime.Now, so the order follows the local clock at save
        // time.
        return results.OrderByDescending(r => r.SavedAt).ToList().AsReadOnly();
    }

    public async Task<DataTable?> LoadDataAsync(string id, CancellationToken ct = default)
    {
        var csvPath = Path.Combine(_baseDir, id + ".csv");
        if (!File.Exists(csvPath)) return null;

        // Records are split first so that newlines inside quoted fields stay within one record.
        // Empty file text gives an empty table with no columns.
        var lines = SplitCsvRecords(await File.ReadAllTextAsync(csvPath, Encoding.UTF8, ct));
        if (lines.Length == 0) return new DataTable();

        var headerColumns = ParseCsvLine(lines[0]);
        var data = new DataTable();
        // Columns added by name alone are string-typed, so every loaded value is a string whatever
        // its original type.
        foreach (var h in headerColumns) data.Columns.Add(h);

        foreach (var line in lines.Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var values = ParseCsvLine(line);
            var row = data.NewRow();
            // Extra fields past the header count are dropped, and missing trailing fields leave
            // those cells DBNull.
            for (int i = 0; i < Math.Min(headerColumns.Count, values.Count); i++)
            {
                row[i] = values[i];
            }
            data.Rows.Add(row);
        }

        return data;
    }

    public Task DeleteAsync(string id, CancellationToken ct = default)
    {
        var jsonPath = Path.Combine(_baseDir, id + ".json");
        var csvPath = Path.Combine(_baseDir, id + ".csv");
        if (File.Exists(jsonPath)) File.Delete(jsonPath);
        if (File.Exists(csvPath)) File.Delete(csvPath);
        return Task.CompletedTask;
    }

    private static async Task WriteCsvAsync(string path, DataTable data, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var columns = data.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        sb.AppendLine(string.Join(",", columns.Select(EscapeCsv)));

        foreach (DataRow row in data.Rows)
        {
            ct.ThrowIfCancellationRequested();
            // DBNull cells write as empty strings, so after a reload they come back as "" rather
            // than DBNull.
            var cells = columns.Select(c => EscapeCsv(row[c]?.ToString() ?? ""));
            sb.AppendLine(string.Join(",", cells));
        }

        await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8, ct);
    }

    /// <summary>
    /// Quotes only when needed and doubles inner quotes, e.g. a"b,c becomes "a""b,c".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    /// <summary>
    /// Each quote flips the state, so an escaped "" flips it twice and leaves it unchanged. CRLF
    /// counts as one break. Quotes stay in the record text for ParseCsvLine. Blank records come
    /// back as empty strings, which LoadDataAsync skips.
    /// </summary>
    private static string[] SplitCsvRecords(string text)
    {
        var records = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"') inQuotes = !inQuotes;
            if ((c == '\r' || c == '\n') && !inQuotes)
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                records.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        if (current.Length > 0) records.Add(current.ToString());
        return records.ToArray();
    }

    /// <summary>
    /// Inside quotes, "" appends one literal quote. The final field is always added, so "a," gives
    /// two fields, "a" and "", and an empty line gives one empty field.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        fields.Add(current.ToString());
        return fields;
    }
}

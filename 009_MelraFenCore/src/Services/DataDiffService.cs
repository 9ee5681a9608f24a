/*
 * Compares two tables by matching rows on a composite key built from the key columns. Both tables
 * are read in full with the same optional WHERE text. Each row becomes a column-to-string
 * dictionary. Source rows absent from the target are Deleted, rows on both sides with differing
 * non-key values are Modified, and target-only rows are Added. Identical rows produce no entry.
 */
using System.Data;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

public class DataDiffService : IDataDiffService
{
    public Task<DataDiffResult> CompareAsync(
        string sourceTable, string targetTable,
        IReadOnlyList<string> keyColumns,
        IOracleSession session,
        CancellationToken ct = default)
        => CompareWithFilterAsync(sourceTable, targetTable, keyColumns, null, session, ct);

    public async Task<DataDiffResult> CompareWithFilterAsync(
        string sourceTable,
        string targetTable,
        IReadOnlyList<string> keyColumns,
        string? whereClause,
        IOracleSession session,
        CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(sourceTable);
        SqlIdentifierGuard.ValidateQualified(targetTable);
        // WHERE 절은 여기서 검사하지 않습니다.
        foreach (var key in keyColumns) SqlIdentifierGuard.ValidateQualified(key);

        // The same filter text runs against both tables, so it has to be valid for each.
        var srcSql = BuildSelectSql(sourceTable, whereClause);
        var tgtSql = BuildSelectSql(targetTable, whereClause);

        // 실패를 빈 표로 바꾸지 않고 그대로 올립니다.
        var srcResult = await session.ExecuteAsync(srcSql, ct);
        var srcTable = QueryFailureGuard.RequireTable(srcResult, $"소스 테이블 {sourceTable}");

        var tgtResult = await session.ExecuteAsync(tgtSql, ct);
        var tgtTable = QueryFailureGuard.RequireTable(tgtResult, $"대상 테이블 {targetTable}");

        var srcRows = BuildRowDictionary(srcTable, keyColumns);
        var tgtRows = BuildRowDictionary(tgtTable, keyColumns);

        var diffs = new List<DiffRow>();
        int added = 0, deleted = 0, modified = 0;

        foreach (var (key, srcRow) in srcRows)
        {
            if (!tgtRows.TryGetValue(key, out var tgtRow))
            {
                diffs.Add(new DiffRow(DiffRowKind.Deleted, srcRow, new Dictionary<string, string>()));
                deleted++;
            }
            else
            {
                // Only columns present in the source row are checked, and values compare
                // case-sensitively. A column missing from the target reads as null, so it counts
                // as modified unless the source value is null too.
                bool hasModification = srcRow.Any(kv =>
                    !keyColumns.Contains(kv.Key, StringComparer.OrdinalIgnoreCase) &&
                    tgtRow.GetValueOrDefault(kv.Key) != kv.Value);

                if (hasModification)
                {
                    diffs.Add(new DiffRow(DiffRowKind.Modified, srcRow, tgtRow));
                    modified++;
                }
            }
        }

        // This second pass finds target keys that never appeared in the source.
        foreach (var (key, tgtRow) in tgtRows)
        {
            if (!srcRows.ContainsKey(key))
            {
                diffs.Add(new DiffRow(DiffRowKind.Added, new Dictionary<string, string>(), tgtRow));
                added++;
            }
        }

        return new DataDiffResult(sourceTable, targetTable, keyColumns, diffs.AsReadOnly(),
            added, deleted, modified);
    }

    private static string BuildSelectSql(string tableName, string? whereClause)
    {
        var sql = $"SELECT * FROM {tableName}";
        if (!string.IsNullOrWhiteSpace(whereClause))
            sql += $" WHERE {whereClause}";
        return sql;
    }

    private static Dictionary<string, Dictionary<string, string>> BuildRowDictionary(
        DataTable table, IReadOnlyList<string> keyColumns)
    {
        // Keys compare ignoring case, so key values abc and ABC count as the same row.
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow row in table.Rows)
        {
            var rowDict = table.Columns.Cast<DataColumn>()
                .ToDictionary(c => c.ColumnName,
                              c => row[c] == DBNull.Value ? null : row[c]?.ToString(),
                              StringComparer.OrdinalIgnoreCase);

            // Key parts are joined with a pipe, and a null part becomes (NULL); keys A=1 and
            // B=null give 1|(NULL).
            var key = string.Join("|", keyColumns.Select(k => rowDict.GetValueOrDefault(k) ?? "(NULL)"));
            // A later row with the same key overwrites the earlier one, so only the last duplicate
            // is compared.
            result[key] = rowDict!;
        }
        return result;
    }
}

/*
 * Copies every row of one owner-qualified table into another. It selects the source with an
 * optional WHERE text, optionally truncates the target, then inserts row by row through the same
 * session. Each value is written as a SQL literal chosen by its runtime type. The first failing
 * statement ends the copy, returning its message and the rows copied so far. Cancellation is
 * rethrown, and any other exception yields a result with zero rows.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

public class DataBridgeService : IDataBridgeService
{
    public async Task<BridgeResult> CopyTableAsync(
        string sourceOwner, string sourceTable,
        string targetOwner, string targetTable,
        IOracleSession session,
        BridgeOptions options,
        IProgress<(long, string)>? progress = null,
        CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(sourceOwner);
        SqlIdentifierGuard.ValidateQualified(sourceTable);
        SqlIdentifierGuard.ValidateQualified(targetOwner);
        SqlIdentifierGuard.ValidateQualified(targetTable);

        var sw = Stopwatch.StartNew();

        try
        {
            // Owner and table are double-quoted, so Oracle matches them case-sensitively; scott
            // and SCOTT name different schemas.
            var selectSql = new StringBuilder($"SELECT * FROM \"{sourceOwner}\".\"{sourceTable}\"");
            if (!string.IsNullOrWhiteSpace(options.WhereClause))
                selectSql.Append($" WHERE {options.WhereClause}");

            var queryResult = await session.ExecuteAsync(selectSql.ToString(), ct);
            if (!queryResult.IsSuccess)
                return new BridgeResult(0, sw.Elapsed, "SELECT 실패: " + queryResult.ErrorMessage);

            // Truncation runs only after a successful SELECT, so a bad source query leaves the
            // target untouched. A failure after this point leaves the target already emptied.
            if (options.Truncate)
            {
                var truncSql = $"TRUNCATE TABLE \"{targetOwner}\".\"{targetTable}\"";
                var truncResult = await session.ExecuteAsync(truncSql, ct);
                if (!truncResult.IsSuccess)
                    return new BridgeResult(0, sw.Elapsed, "TRUNCATE 실패: " + truncResult.ErrorMessage);
            }

            var sourceTableData = queryResult.Data;
            if (sourceTableData == null)
                return new BridgeResult(0, sw.Elapsed,
                    $"{sourceOwner}.{sourceTable} — 조회는 성공했는데 결과 표를 받지 못했습니다.");

            // An empty source counts as success, and no progress is reported.
            if (sourceTableData.Rows.Count == 0)
                return new BridgeResult(0, sw.Elapsed, null);

            var columns = sourceTableData.Columns.Cast<DataColumn>()
                .Select(c => $"\"{c.ColumnName}\"").ToList();

            var colList = string.Join(", ", columns);
            // BatchSize only sets how often progress is reported; zero or negative means every
            // 1000 rows. Each row is still a separate INSERT.
            int batchSize = options.BatchSize > 0 ? options.BatchSize : 1000;
            long rowsCopied = 0;

            foreach (DataRow row in sourceTableData.Rows)
            {
                ct.ThrowIfCancellationRequested();

                var values = sourceTableData.Columns.Cast<DataColumn>().Select(c =>
                {
                    var val = row[c];
                    if (val == null || val == DBNull.Value) return "NULL";
                    // The invariant culture keeps 1234.5 from being written as 1234,5.
                    if (val is short or int or long or float or double or decimal) return Convert.ToString(val, CultureInfo.InvariantCulture)!;
                    if (val is DateTime dt)
                        return $"TO_TIMESTAMP('{dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture)}', 'YYYY-MM-DD HH24:MI:SS.FF7')";
                    // Strings and every other remaining type go through ToString, with single
                    // quotes doubled.
                    var escaped = val.ToString()!.Replace("'", "''");
                    return $"'{escaped}'";
                });

                var insertSql = $"INSERT INTO \"{targetOwner}\".\"{targetTable}\" ({colList}) VALUES ({string.Join(", ", values)})";
                var result = await session.ExecuteAsync(insertSql, ct);
                if (!result.IsSuccess)
                    return new BridgeResult(rowsCopied, sw.Elapsed, $"INSERT 실패 (행 {rowsCopied + 1}): {result.ErrorMessage}");

                rowsCopied++;

                // With batchSize 1000, reports come at 1000 and 2000. The final report below still
                // covers a total such as 2500.
                if (rowsCopied % batchSize == 0)
                    progress?.Report((rowsCopied, $"{rowsCopied}행 복사 완료"));
            }

            progress?.Report((rowsCopied, $"완료: {rowsCopied}행"));
            return new BridgeResult(rowsCopied, sw.Elapsed, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // The row count returned here is zero, whatever was inserted before the exception.
            return new BridgeResult(0, sw.Elapsed, ex.Message);
        }
    }
}

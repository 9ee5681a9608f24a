/*
 * Computes per-column statistics for an Oracle table: row count, distinct count, null count,
 * minimum and maximum as text, and the share of nulls. Columns come from ALL_TAB_COLUMNS through
 * bind variables. Then one aggregate query per column runs in turn, so the table is read once for
 * each column. A failed or empty per-column query does not stop the run; that column gets zeros
 * plus an error text. A failure reading the column list throws through QueryFailureGuard.
 */
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

public class DataProfilerService : IDataProfilerService
{
    public async Task<TableProfile> ProfileTableAsync(
        string owner, string tableName, IOracleSession session, CancellationToken ct = default)
    {
        SqlIdentifierGuard.ValidateQualified(owner);
        SqlIdentifierGuard.ValidateQualified(tableName);

        var colSql = @"SELECT COLUMN_NAME, DATA_TYPE FROM ALL_TAB_COLUMNS
 WHERE OWNER = :owner AND TABLE_NAME = :tableName
 ORDER BY COLUMN_ID";

        var pars = new Dictionary<string, object>
        {
            ["owner"]     = owner.ToUpperInvariant(),
            ["tableName"] = tableName.ToUpperInvariant()
        };

        var colResult = await session.ExecuteAsync(colSql, pars, ct);
        var colDt = QueryFailureGuard.RequireTable(colResult, owner.ToUpperInvariant() + "." + tableName.ToUpperInvariant() + " 컬럼 목록(ALL_TAB_COLUMNS)");

        var columns = new List<(string name, string type)>();
        foreach (System.Data.DataRow row in colDt.Rows)
            columns.Add((row[0]?.ToString() ?? "", row[1]?.ToString() ?? ""));

        var profiles = new List<ColumnProfile>(columns.Count);
        foreach (var (colName, dataType) in columns)
        {
            // Cancellation is checked between columns and throws, discarding profiles already
            // gathered.
            ct.ThrowIfCancellationRequested();
            // Each name from the dictionary is checked before being quoted into SQL; an invalid
            // one throws and ends the whole profile.
            SqlIdentifierGuard.ValidateQualified(colName);

            // COUNT of a column skips nulls, so TOTAL minus it gives the null count, and the
            // distinct count ignores nulls. TO_CHAR returns min and max as text for any column
            // type.
            var statSql = $@"SELECT COUNT(*) TOTAL,
       COUNT(DISTINCT ""{colName}"") UNIQUE_CNT,
       COUNT(*) - COUNT(""{colName}"") NULL_CNT,
       TO_CHAR(MIN(""{colName}"")) MIN_VAL,
       TO_CHAR(MAX(""{colName}"")) MAX_VAL
  FROM ""{owner.ToUpperInvariant()}"".""{tableName.ToUpperInvariant()}""";

            var r = await session.ExecuteAsync(statSql, ct);
            if (!r.IsSuccess)
            {
                var reason = string.IsNullOrWhiteSpace(r.ErrorMessage) ? "드라이버가 오류 메시지를 주지 않았습니다." : r.ErrorMessage!;
                profiles.Add(new ColumnProfile(colName, dataType, 0, 0, 0, null, null, 0, colName + " 통계 조회 실패 — " + reason));
                continue;
            }
            if (r.Data == null) { profiles.Add(new ColumnProfile(colName, dataType, 0, 0, 0, null, null, 0, colName + " — 조회는 성공했는데 결과 표를 받지 못했습니다.")); continue; }
            if (r.Data.Rows.Count == 0) { profiles.Add(new ColumnProfile(colName, dataType, 0, 0, 0, null, null, 0, colName + " 통계 집계가 한 행도 돌려주지 않았습니다.")); continue; }

            var row      = r.Data.Rows[0];
            long total   = Convert.ToInt64(row["TOTAL"]);
            long unique  = Convert.ToInt64(row["UNIQUE_CNT"]);
            long nulls   = Convert.ToInt64(row["NULL_CNT"]);
            var minVal   = row["MIN_VAL"] == DBNull.Value ? null : row["MIN_VAL"]?.ToString();
            var maxVal   = row["MAX_VAL"] == DBNull.Value ? null : row["MAX_VAL"]?.ToString();
            // A fraction from 0 to 1, not a percentage: 25 nulls in 200 rows give 0.125, and an
            // empty table gives 0.
            double nullPct = total > 0 ? (double)nulls / total : 0;

            profiles.Add(new ColumnProfile(colName, dataType, total, nulls, unique, minVal, maxVal, nullPct, null));
        }

        // The returned owner and table names are upper-cased like the ones queried.
        return new TableProfile(owner.ToUpperInvariant(), tableName.ToUpperInvariant(), profiles);
    }
}

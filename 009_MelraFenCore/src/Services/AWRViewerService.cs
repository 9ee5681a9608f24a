/*
 * Reads AWR history from an Oracle session and turns it into records and a plain-text summary.
 * GetSnapshotsAsync lists recent snapshots, GetTopSqlBetweenSnapshotsAsync sums per-SQL deltas
 * over a snapshot range, and GenerateTextReportAsync formats the top ten of that range. Rows are
 * parsed field by field, with 0 or DateTime.MinValue where a cell is null or unparseable.
 */
using System.Text;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

/// <summary>
/// AWR 리포트 뷰어 서비스 (DBA_HIST_* 조회 및 텍스트 리포트 구성)
/// </summary>
public class AWRViewerService : IAWRViewerService
{
    /// <summary>
    /// Default session, used only by GetSnapshotsAsync when no session is passed; the other two
    /// methods take their own.
    /// </summary>
    private readonly IOracleSession _session;

    public AWRViewerService(IOracleSession session) => _session = session;

    /// <summary>
    /// 최근 N개 AWR 스냅샷 조회
    /// </summary>
    public async Task<IReadOnlyList<AwrSnapshot>> GetSnapshotsAsync(int lastN = 20, IOracleSession? session = null, CancellationToken ct = default)
    {
        // Holds the row count to 1..200, so 0 becomes 1 and 500 becomes 200.
        var n = ClampN(lastN);
        // Snapshots come newest first; SESSIONS is the average 'logons current' value in
        // DBA_HIST_SYSSTAT for that snapshot, or 0 when none is recorded.
        var sql = $"SELECT s.SNAP_ID, s.BEGIN_INTERVAL_TIME, s.END_INTERVAL_TIME, " +
                  $"       i.INSTANCE_NAME, " +
                  $"       NVL((SELECT AVG(VALUE) FROM DBA_HIST_SYSSTAT st " +
                  $"            WHERE st.SNAP_ID=s.SNAP_ID AND st.STAT_NAME='logons current'),0) SESSIONS " +
                  $"FROM DBA_HIST_SNAPSHOT s JOIN V$INSTANCE i ON 1=1 " +
                  $"ORDER BY s.SNAP_ID DESC FETCH FIRST {n} ROWS ONLY";
        var dt = QueryFailureGuard.RequireTable(
            await (session ?? _session).ExecuteAsync(sql, ct),
            "DBA_HIST_SNAPSHOT AWR 스냅샷");

        return dt.Rows.Cast<System.Data.DataRow>().Select(r => new AwrSnapshot(
            long.TryParse(r["SNAP_ID"]?.ToString(), out var sid) ? sid : 0,
            DateTime.TryParse(r["BEGIN_INTERVAL_TIME"]?.ToString(), out var bt) ? bt : DateTime.MinValue,
            DateTime.TryParse(r["END_INTERVAL_TIME"]?.ToString(), out var et) ? et : DateTime.MinValue,
            r["INSTANCE_NAME"]?.ToString() ?? "",
            int.TryParse(r["SESSIONS"]?.ToString(), out var sess) ? sess : 0)).ToList().AsReadOnly();
    }

    /// <summary>
    /// 두 스냅샷 사이의 Top SQL 조회 (DBA_HIST_SQLSTAT 비교)
    /// </summary>
    public async Task<IReadOnlyList<AwrTopSql>> GetTopSqlBetweenSnapshotsAsync(
        long snapId1, long snapId2, int topN, IOracleSession session, CancellationToken ct = default)
    {
        // Both ids must be positive; BETWEEN also needs snapId1 not above snapId2, otherwise no
        // rows match and the list comes back empty.
        ValidateSnapId(snapId1);
        ValidateSnapId(snapId2);
        // Top count is held to 1..100, so 250 becomes 100.
        var n = ClampN(topN, 1, 100);
        // Time deltas are divided by 1e6 and rounded to two places, so 2,345,678 becomes 2.35
        // seconds; rows group by SQL_ID plus the first 100 text characters and rank by elapsed
        // seconds.
        var sql = $"SELECT s.SQL_ID, " +
                  $"       DBMS_LOB.SUBSTR(t.SQL_TEXT, 100, 1) SQL_TEXT, " +
                  $"       SUM(s.EXECUTIONS_DELTA) EXECUTIONS, " +
                  $"       ROUND(SUM(s.ELAPSED_TIME_DELTA)/1e6, 2) ELAPSED_SEC, " +
                  $"       ROUND(SUM(s.CPU_TIME_DELTA)/1e6, 2) CPU_SEC, " +
                  $"       SUM(s.BUFFER_GETS_DELTA) BUFFER_GETS, " +
                  $"       SUM(s.DISK_READS_DELTA) DISK_READS " +
                  $"FROM DBA_HIST_SQLSTAT s " +
                  $"LEFT JOIN DBA_HIST_SQLTEXT t ON t.SQL_ID=s.SQL_ID " +
                  $"WHERE s.SNAP_ID BETWEEN {snapId1} AND {snapId2} " +
                  $"GROUP BY s.SQL_ID, DBMS_LOB.SUBSTR(t.SQL_TEXT, 100, 1) " +
                  $"ORDER BY ELAPSED_SEC DESC FETCH FIRST {n} ROWS ONLY";
        var dt = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(sql, ct),
            "DBA_HIST_SQLSTAT 구간 상위 SQL");

        return dt.Rows.Cast<System.Data.DataRow>().Select(r => new AwrTopSql(
            r["SQL_ID"]?.ToString() ?? "",
            r["SQL_TEXT"]?.ToString() ?? "",
            long.TryParse(r["EXECUTIONS"]?.ToString(), out var ex) ? ex : 0,
            double.TryParse(r["ELAPSED_SEC"]?.ToString(), out var el) ? el : 0,
            double.TryParse(r["CPU_SEC"]?.ToString(), out var cp) ? cp : 0,
            double.TryParse(r["BUFFER_GETS"]?.ToString(), out var bg) ? bg : 0,
            double.TryParse(r["DISK_READS"]?.ToString(), out var dr) ? dr : 0)).ToList().AsReadOnly();
    }

    /// <summary>
    /// AWR 리포트 텍스트 생성
    /// </summary>
    public async Task<string> GenerateTextReportAsync(long snapId1, long snapId2, IOracleSession session, CancellationToken ct = default)
    {
        // Nonpositive ids throw here, before any report text is built.
        var topSql = await GetTopSqlBetweenSnapshotsAsync(snapId1, snapId2, 10, session, ct);
        var sb = new StringBuilder();
        sb.AppendLine($"=== AWR 텍스트 리포트 (SNAP {snapId1} → {snapId2}) ===");
        sb.AppendLine($"생성 시각: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        sb.AppendLine("[ Top 10 SQL by Elapsed Time ]");
        sb.AppendLine(new string('-', 80));
        // One fixed-width line per SQL, with SQL_ID padded to 15 columns; an empty result leaves
        // only the header and dash rule.
        foreach (var sql in topSql)
            sb.AppendLine($"SQL_ID: {sql.SqlId,-15} Elapsed:{sql.ElapsedSec,8:F2}s  CPU:{sql.CpuSec,6:F2}s  Exec:{sql.Executions,6}");
        return sb.ToString();
    }

    private static int ClampN(int n, int min = 1, int max = 200) => Math.Clamp(n, min, max);

    private static void ValidateSnapId(long snapId)
    {
        if (snapId <= 0)
            throw new ArgumentOutOfRangeException(nameof(snapId), "SNAP_ID must be positive.");
    }
}

/*
 * Reads Oracle dynamic performance views through the injected session and turns each result row
 * into a record, returned as a read-only list. It covers the currently active user sessions with
 * their statements, and the statements ranking highest by CPU time or by disk reads. Every query
 * result passes through QueryFailureGuard.RequireTable, with a label naming the query, before its
 * rows are read. Every numeric column falls back to 0 when its text does not parse.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Connection;
namespace MelraFen.Core.Services;
public class SqlMonitorService : ISqlMonitorService
{
    private readonly IOracleSession _session;
    public SqlMonitorService(IOracleSession session) { _session = session; }

    public async Task<IReadOnlyList<ActiveSqlInfo>> GetActiveSqlAsync(CancellationToken ct = default)
    {
        // Sessions are listed with the longest-running call first, ordered by LAST_CALL_ET. The
        // LEFT JOIN keeps sessions whose statement has no matching V$SQL child; their statement
        // columns then come back as DBNull, which becomes empty strings and zeros below. CPU and
        // elapsed times are held in microseconds, so 2500000 becomes 2.5 seconds.
        return QueryFailureGuard.RequireTable(await _session.ExecuteAsync(
            """
            SELECT s.SQL_ID, s.SID, s.USERNAME, s.STATUS, s.EVENT AS WAIT_EVENT,
                   ROUND(q.CPU_TIME/1000000,2) AS CPU_SEC,
                   ROUND(q.ELAPSED_TIME/1000000,2) AS ELAPSED_SEC,
                   q.BUFFER_GETS, q.DISK_READS,
                   SUBSTR(q.SQL_TEXT,1,120) AS SQL_TEXT
            FROM V$SESSION s LEFT JOIN V$SQL q ON s.SQL_ID = q.SQL_ID AND s.SQL_CHILD_NUMBER = q.CHILD_NUMBER
            WHERE s.TYPE='USER' AND s.STATUS='ACTIVE'
            ORDER BY s.LAST_CALL_ET DESC
            """, ct), "V$SESSION 실행 중 SQL").Rows.Cast<DataRow>().Select(r => new ActiveSqlInfo(
            r["SQL_ID"]?.ToString()??"", r["SID"]?.ToString()??"", r["USERNAME"]?.ToString()??"",
            r["STATUS"]?.ToString()??"", r["WAIT_EVENT"]?.ToString()??"",
            double.TryParse(r["CPU_SEC"]?.ToString(), out var cpu)?cpu:0,
            double.TryParse(r["ELAPSED_SEC"]?.ToString(), out var elapsed)?elapsed:0,
            long.TryParse(r["BUFFER_GETS"]?.ToString(), out var bg)?bg:0,
            long.TryParse(r["DISK_READS"]?.ToString(), out var dr)?dr:0,
            r["SQL_TEXT"]?.ToString()??"")).ToList().AsReadOnly();
    }

    public async Task<IReadOnlyList<TopSqlInfo>> GetTopSqlByCpuAsync(int topN = 30, CancellationToken ct = default)
    {
        // topN goes straight into FETCH FIRST and sets how many rows come back. Times are rounded
        // to one decimal, so 1234567 microseconds becomes 1.2 seconds, and the SQL text is cut to
        // 100 characters.
        var sql = $"SELECT SQL_ID, EXECUTIONS AS EXECS, ROUND(CPU_TIME/1000000,1) AS CPU_SEC, " +
                  $"ROUND(ELAPSED_TIME/1000000,1) AS ELAPSED_SEC, SUBSTR(SQL_TEXT,1,100) AS SQL_TEXT " +
                  $"FROM V$SQLSTATS ORDER BY CPU_TIME DESC FETCH FIRST {topN} ROWS ONLY";
        return QueryFailureGuard.RequireTable(await _session.ExecuteAsync(sql, ct), "V$SQLSTATS CPU 상위 SQL")
            .Rows.Cast<DataRow>().Select(r => new TopSqlInfo(
                r["SQL_ID"]?.ToString()??"", long.TryParse(r["EXECS"]?.ToString(), out var e)?e:0,
                double.TryParse(r["CPU_SEC"]?.ToString(), out var cpu)?cpu:0,
                double.TryParse(r["ELAPSED_SEC"]?.ToString(), out var elapsed)?elapsed:0,
                r["SQL_TEXT"]?.ToString()??"")).ToList().AsReadOnly();
    }

    public async Task<IReadOnlyList<TopSqlInfo>> GetTopSqlByIoAsync(int topN = 30, CancellationToken ct = default)
    {
        // Uses the same columns and mapping as the CPU ranking, only ordered by DISK_READS. The
        // disk read count itself is not selected, so callers see the ranking order but not the
        // value behind it.
        var sql = $"SELECT SQL_ID, EXECUTIONS AS EXECS, ROUND(CPU_TIME/1000000,1) AS CPU_SEC, " +
                  $"ROUND(ELAPSED_TIME/1000000,1) AS ELAPSED_SEC, SUBSTR(SQL_TEXT,1,100) AS SQL_TEXT " +
                  $"FROM V$SQLSTATS ORDER BY DISK_READS DESC FETCH FIRST {topN} ROWS ONLY";
        return QueryFailureGuard.RequireTable(await _session.ExecuteAsync(sql, ct), "V$SQLSTATS I/O 상위 SQL")
            .Rows.Cast<DataRow>().Select(r => new TopSqlInfo(
                r["SQL_ID"]?.ToString()??"", long.TryParse(r["EXECS"]?.ToString(), out var e)?e:0,
                double.TryParse(r["CPU_SEC"]?.ToString(), out var cpu)?cpu:0,
                double.TryParse(r["ELAPSED_SEC"]?.ToString(), out var elapsed)?elapsed:0,
                r["SQL_TEXT"]?.ToString()??"")).ToList().AsReadOnly();
    }
}

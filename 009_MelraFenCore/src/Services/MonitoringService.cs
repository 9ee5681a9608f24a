/*
 * Gathers dashboard figures from Oracle dynamic and dictionary views through one IOracleSession.
 * GetKpiSnapshotAsync runs two COUNT queries one after another, then calls GetTablespacesAsync and
 * takes its first row. That relies on the tablespace query's ORDER BY USE_PCT DESC to pick the
 * fullest tablespace. The list methods map each DataRow to a record, turning nulls into empty
 * strings and numbers that fail to parse into 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services
{
    /// <summary>대시보드 KPI, 활성 세션, 테이블스페이스, TopSQL 조회 서비스</summary>
    public class MonitoringService : IMonitoringService
    {
        private readonly IOracleSession _session;

        public MonitoringService(IOracleSession session) { _session = session; }

        /// <summary>KPI 통합 조회</summary>
        public async Task<KpiSnapshot> GetKpiSnapshotAsync(CancellationToken ct = default)
        {
            // Counts only user sessions with STATUS 'ACTIVE', so background processes are left
            // out.
            var activeResult = await _session.ExecuteAsync(
                "SELECT COUNT(*) CNT FROM V$SESSION WHERE STATUS='ACTIVE' AND TYPE='USER'", ct);
            int active = 0;
            var activeDt = Connection.QueryFailureGuard.RequireTable(activeResult, "V$SESSION 활성 세션 수");
            // active stays 0 when the table has no row or CNT does not parse as an int.
            if (activeDt.Rows.Count > 0) int.TryParse(activeDt.Rows[0]["CNT"]?.ToString(), out active);

            // Counts sessions waiting in the Concurrency wait class or on enqueues in the Application
            // wait class (row locks). It does not read V$LOCK.
            var lockResult = await _session.ExecuteAsync(
                "SELECT COUNT(*) CNT FROM V$SESSION WHERE (WAIT_CLASS='Concurrency' OR (WAIT_CLASS='Application' AND EVENT LIKE 'enq:%')) AND STATE='WAITING'", ct);
            int lockWaits = 0;
            var lockDt = Connection.QueryFailureGuard.RequireTable(lockResult, "V$SESSION 잠금 대기 수");
            // Same fallback as the active count: no row or a CNT that fails to parse leaves
            // lockWaits at 0.
            if (lockDt.Rows.Count > 0) int.TryParse(lockDt.Rows[0]["CNT"]?.ToString(), out lockWaits);

            // 테이블스페이스 상위 1건
            var tsList = await GetTablespacesAsync(ct);
            double usagePct = 0;
            string hotTs = "";
            // With rows USERS 92.3 and SYSTEM 71.0 this gives 92.3 and "USERS"; an empty list
            // leaves 0 and an empty name. The usage percentage is what fills the snapshot's third
            // value.
            if (tsList.Count > 0) { usagePct = tsList[0].UsePct; hotTs = tsList[0].Name; }

            return new KpiSnapshot(active, lockWaits, usagePct, hotTs);
        }

        /// <summary>활성 세션 조회</summary>
        public async Task<IReadOnlyList<SessionInfo>> GetActiveSessionsAsync(CancellationToken ct = default)
        {
            // WAIT_CLASS is aliased to WAIT_EVENT, so SessionInfo.WaitEvent holds a wait class
            // such as Idle. Ordering by STATUS lists ACTIVE before INACTIVE.
            var result = await _session.ExecuteAsync(
                "SELECT SID, USERNAME, STATUS, PROGRAM, SQL_ID, WAIT_CLASS AS WAIT_EVENT " +
                "FROM V$SESSION WHERE TYPE='USER' ORDER BY STATUS, SID", ct);
            var dt = Connection.QueryFailureGuard.RequireTable(result, "V$SESSION 세션 목록");
            return dt.Rows.Cast<System.Data.DataRow>().Select(r => new SessionInfo(
                r["SID"]?.ToString() ?? "", r["USERNAME"]?.ToString() ?? "", r["STATUS"]?.ToString() ?? "",
                r["PROGRAM"]?.ToString() ?? "", r["SQL_ID"]?.ToString() ?? "", r["WAIT_EVENT"]?.ToString() ?? "")).ToList().AsReadOnly();
        }

        /// <summary>테이블스페이스 사용률</summary>
        public async Task<IReadOnlyList<TablespaceInfo>> GetTablespacesAsync(CancellationToken ct = default)
        {
            // Data-file and free-space bytes are summed per tablespace in separate subqueries
            // before the join, so a tablespace with several files is counted once. The LEFT JOIN
            // with NVL treats a tablespace with no free extents as 0 MB free. For example,
            // 2,097,152,000 bytes total and 524,288,000 free give TOTAL_MB 2000.0, USED_MB 1500.0
            // and USE_PCT 75.0.
            var result = await _session.ExecuteAsync(
                "SELECT df.tablespace_name AS TS_NAME, " +
                "ROUND(df.bytes/1048576,1) AS TOTAL_MB, " +
                "ROUND((df.bytes - NVL(fs.bytes,0))/1048576,1) AS USED_MB, " +
                "ROUND((df.bytes - NVL(fs.bytes,0))/df.bytes*100,1) AS USE_PCT, " +
                "ROUND(NVL(fs.bytes,0)/1048576,1) AS FREE_MB " +
                "FROM (SELECT tablespace_name, SUM(bytes) bytes FROM DBA_DATA_FILES GROUP BY tablespace_name) df " +
                "LEFT JOIN (SELECT tablespace_name, SUM(bytes) bytes FROM DBA_FREE_SPACE GROUP BY tablespace_name) fs " +
                "ON df.tablespace_name=fs.tablespace_name ORDER BY USE_PCT DESC", ct);
            var dt = Connection.QueryFailureGuard.RequireTable(result, "DBA_DATA_FILES 테이블스페이스 사용량");
            // Each numeric column falls back to 0 when its text does not parse as a double.
            return dt.Rows.Cast<System.Data.DataRow>().Select(r => new TablespaceInfo(
                r["TS_NAME"]?.ToString() ?? "", double.TryParse(r["TOTAL_MB"]?.ToString(), out double tm) ? tm : 0,
                double.TryParse(r["USED_MB"]?.ToString(), out double um) ? um : 0,
                double.TryParse(r["USE_PCT"]?.ToString(), out double up) ? up : 0,
                double.TryParse(r["FREE_MB"]?.ToString(), out double fm) ? fm : 0)).ToList().AsReadOnly();
        }

        /// <summary>V$SQLSTATS TOP SQL</summary>
        public async Task<IReadOnlyList<TopSqlInfo>> GetTopSqlAsync(int topN = 20, CancellationToken ct = default)
        {
            // CPU_TIME and ELAPSED_TIME are in microseconds and are divided by 1,000,000 and
            // rounded to a tenth, so 12,345,678 becomes 12.3. SQL text is cut to its first 100
            // characters, and topN is written into FETCH FIRST, so the default returns at most 20
            // rows.
            var result = await _session.ExecuteAsync(
                "SELECT SQL_ID, EXECUTIONS AS EXECS, ROUND(CPU_TIME/1000000,1) AS CPU_SEC, " +
                "ROUND(ELAPSED_TIME/1000000,1) AS ELAPSED_SEC, SUBSTR(SQL_TEXT,1,100) AS SQL_TEXT " +
                $"FROM V$SQLSTATS ORDER BY CPU_TIME DESC FETCH FIRST {topN} ROWS ONLY", ct);
            var dt = Connection.QueryFailureGuard.RequireTable(result, "V$SQLSTATS 상위 SQL");
            return dt.Rows.Cast<System.Data.DataRow>().Select(r => new TopSqlInfo(
                r["SQL_ID"]?.ToString() ?? "",
                long.TryParse(r["EXECS"]?.ToString(), out long ex) ? ex : 0,
                double.TryParse(r["CPU_SEC"]?.ToString(), out double cpu) ? cpu : 0,
                double.TryParse(r["ELAPSED_SEC"]?.ToString(), out double el) ? el : 0,
                r["SQL_TEXT"]?.ToString() ?? "")).ToList().AsReadOnly();
        }
    }
}

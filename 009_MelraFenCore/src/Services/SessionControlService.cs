/*
 * Lists user sessions and acts on one session, identified by SID and serial number, through
 * IOracleSession. The actions can kill the session or switch SQL trace on or off via DBMS_MONITOR.
 * Each action first checks that both ids are digit strings and returns false without running
 * anything when they are not. Otherwise it returns the statement result's IsSuccess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services
{
    public class SessionControlService : ISessionControlService
    {
        private readonly IOracleSession _session;
        public SessionControlService(IOracleSession session) { _session = session; }

        public async Task<IReadOnlyList<SessionDetail>> GetUserSessionsAsync(CancellationToken ct = default)
        {
            // V$SQL is joined on both SQL_ID and child number, so a session is matched with the
            // cursor it is running. The LEFT JOIN keeps sessions with no current SQL, with an
            // empty text, and the text is cut to 80 characters.
            var sql = "SELECT s.SID, s.SERIAL#, s.USERNAME, s.STATUS, s.OSUSER, s.MACHINE, s.PROGRAM, " +
                      "SUBSTR(q.SQL_TEXT, 1, 80) AS SQL_TEXT " +
                      "FROM V$SESSION s LEFT JOIN V$SQL q ON s.SQL_ID = q.SQL_ID AND s.SQL_CHILD_NUMBER = q.CHILD_NUMBER " +
                      "WHERE s.TYPE = 'USER' ORDER BY s.STATUS, s.SID";
            var result = await _session.ExecuteAsync(sql, ct);
            var dt = Connection.QueryFailureGuard.RequireTable(result, "V$SESSION 사용자 세션 목록");
            return dt.Rows.Cast<System.Data.DataRow>().Select(r => new SessionDetail(
                r["SID"]?.ToString() ?? "", r["SERIAL#"]?.ToString() ?? "",
                r["USERNAME"]?.ToString() ?? "", r["STATUS"]?.ToString() ?? "",
                r["OSUSER"]?.ToString() ?? "", r["MACHINE"]?.ToString() ?? "",
                r["PROGRAM"]?.ToString() ?? "", r["SQL_TEXT"]?.ToString() ?? "")).ToList().AsReadOnly();
        }

        public async Task<bool> KillSessionAsync(string sid, string serial, CancellationToken ct = default)
        {
            // Only digits reach the interpolated statement. For example, "123" and "4567" give
            // KILL SESSION '123,4567', while "12a" returns false.
            if (!IsNumericId(sid) || !IsNumericId(serial)) return false;
            var r = await _session.ExecuteAsync($"ALTER SYSTEM KILL SESSION '{sid},{serial}' IMMEDIATE", ct);
            return r.IsSuccess;
        }

        public async Task<bool> TraceOnAsync(string sid, string serial, CancellationToken ct = default)
        {
            if (!IsNumericId(sid) || !IsNumericId(serial)) return false;
            // waits=>TRUE records wait events in the trace, and binds=>FALSE leaves bind values
            // out.
            var r = await _session.ExecuteAsync($"EXEC DBMS_MONITOR.SESSION_TRACE_ENABLE(session_id=>{sid}, serial_num=>{serial}, waits=>TRUE, binds=>FALSE)", ct);
            return r.IsSuccess;
        }

        public async Task<bool> TraceOffAsync(string sid, string serial, CancellationToken ct = default)
        {
            if (!IsNumericId(sid) || !IsNumericId(serial)) return false;
            var r = await _session.ExecuteAsync($"EXEC DBMS_MONITOR.SESSION_TRACE_DISABLE(session_id=>{sid}, serial_num=>{serial})", ct);
            return r.IsSuccess;
        }

        /// <summary>
        /// char.IsAsciiDigit accepts only '0' to '9', so signs, spaces, non-ASCII digits, null and
        /// empty strings all fail.
        /// </summary>
        private static bool IsNumericId(string? v) => !string.IsNullOrEmpty(v) && v.All(char.IsAsciiDigit);
    }
}

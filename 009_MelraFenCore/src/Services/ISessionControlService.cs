using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Core.Services
{
    /// <summary>V$SESSION 전체 사용자 세션 상세 정보 (SID, Serial#, 사용자, 상태, OSUSER, MACHINE, 프로그램, SQL)</summary>
    public record SessionDetail(string Sid, string SerialNo, string UserName, string Status,
        string OsUser, string Machine, string Program, string SqlText);

    /// <summary>세션 Kill 및 DBMS_MONITOR 세션 트레이스 ON/OFF 서비스</summary>
    public interface ISessionControlService
    {
        /// <summary>V$SESSION 전체 사용자 세션 조회</summary>
        Task<IReadOnlyList<SessionDetail>> GetUserSessionsAsync(CancellationToken ct = default);

        /// <summary>ALTER SYSTEM KILL SESSION 'sid,serial#' IMMEDIATE</summary>
        Task<bool> KillSessionAsync(string sid, string serial, CancellationToken ct = default);

        /// <summary>DBMS_MONITOR.SESSION_TRACE_ENABLE(SID, Serial, TRUE, FALSE)</summary>
        Task<bool> TraceOnAsync(string sid, string serial, CancellationToken ct = default);

        /// <summary>DBMS_MONITOR.SESSION_TRACE_DISABLE(SID, Serial)</summary>
        Task<bool> TraceOffAsync(string sid, string serial, CancellationToken ct = default);
    }
}

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services
{
    /// <summary>대시보드 KPI 스냅샷</summary>
    public record KpiSnapshot(int ActiveSessions, int LockWaits, double InMemoryHitPercent, string HotTablespace);

    /// <summary>V$SESSION 활성 세션 정보</summary>
    public record SessionInfo(string Sid, string UserName, string Status, string Program, string SqlId, string WaitEvent);

    /// <summary>테이블스페이스 사용률 정보</summary>
    public record TablespaceInfo(string Name, double TotalMb, double UsedMb, double UsePct, double FreeMb);

    /// <summary>V$SQLSTATS TOP SQL 정보</summary>
    public record TopSqlInfo(string SqlId, long Executions, double CpuTimeSec, double ElapsedTimeSec, string SqlText);

    /// <summary>DBA 모니터링 서비스 — 대시보드 KPI·세션·테이블스페이스·TopSQL</summary>
    public interface IMonitoringService
    {
        /// <summary>KPI 카드 스냅샷 (V$SESSION, DBA_DATA_FILES·DBA_FREE_SPACE 기반)</summary>
        Task<KpiSnapshot> GetKpiSnapshotAsync(CancellationToken ct = default);

        /// <summary>현재 활성 세션 목록 (V$SESSION)</summary>
        Task<IReadOnlyList<SessionInfo>> GetActiveSessionsAsync(CancellationToken ct = default);

        /// <summary>테이블스페이스 사용률 목록 (DBA_DATA_FILES, DBA_FREE_SPACE)</summary>
        Task<IReadOnlyList<TablespaceInfo>> GetTablespacesAsync(CancellationToken ct = default);

        /// <summary>V$SQLSTATS 상위 N건 (CPU 시간 기준)</summary>
        Task<IReadOnlyList<TopSqlInfo>> GetTopSqlAsync(int topN = 20, CancellationToken ct = default);
    }
}

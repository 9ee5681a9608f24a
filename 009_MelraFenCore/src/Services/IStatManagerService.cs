using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

/// <summary>
/// 통계 관리 서비스 — Oracle DBMS_STATS 래핑.
///
/// 설계 원칙:
///   - "ANALYZE TABLE" 는 deprecated → DBMS_STATS.GATHER_TABLE_STATS 만.
///   - Lock 상태는 통계 수집을 막으니 경고 항상 표시.
/// </summary>
public interface IStatManagerService
{
    /// <summary>
    /// Returns the statistics for a single table; GetSchemaSummaryAsync returns the same record
    /// type for every table in the owner's schema.
    /// </summary>
    Task<TableStatInfo> GetTableStatsAsync(string owner, string tableName, IOracleSession session, CancellationToken ct = default);

    /// <summary>
    /// 실제 DBMS_STATS.GATHER_TABLE_STATS 를 수행.
    /// 호출 전 소유자/테이블 존재 확인은 서비스가 하지 않고 ViewModel 에서 선행검증.
    /// </summary>
    Task GatherTableStatsAsync(string owner, string tableName, IOracleSession session, CancellationToken ct = default);

    /// <summary>
    /// Locked statistics block gathering, so the lock state has to be shown before any gather is
    /// attempted.
    /// </summary>
    Task LockTableStatsAsync(string owner, string tableName, IOracleSession session, CancellationToken ct = default);

    /// <summary>
    /// Unlocking must happen first if GatherTableStatsAsync is going to refresh statistics that are
    /// currently locked.
    /// </summary>
    Task UnlockTableStatsAsync(string owner, string tableName, IOracleSession session, CancellationToken ct = default);

    /// <summary>
    /// 스키마 내 전체 테이블 통계 현황 조회 — 수집된 테이블 목록.
    /// </summary>
    Task<IReadOnlyList<TableStatInfo>> GetSchemaSummaryAsync(string owner, IOracleSession session, CancellationToken ct = default);
}

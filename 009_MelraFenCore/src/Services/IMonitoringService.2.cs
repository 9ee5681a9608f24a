/*
 * Returns a KpiSnapshot plus lists of active sessions, tablespaces and top SQL (20 by default). No
 * member takes a session parameter.
 */
namespace MelraFen.Core.Services;

public interface IMonitoringService
{
    Task<KpiSnapshot> GetKpiSnapshotAsync(CancellationToken ct = default);
    Task<IReadOnlyList<SessionInfo>> GetActiveSessionsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<TablespaceInfo>> GetTablespacesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<TopSqlInfo>> GetTopSqlAsync(int topN = 20, CancellationToken ct = default);
}

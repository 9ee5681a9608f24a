/*
 * Returns active SQL and top SQL lists ranked by CPU or by I/O, 30 each by default. No member
 * takes a session parameter.
 */
namespace MelraFen.Core.Services;

public interface ISqlMonitorService
{
    Task<IReadOnlyList<ActiveSqlInfo>> GetActiveSqlAsync(CancellationToken ct = default);
    Task<IReadOnlyList<TopSqlInfo>> GetTopSqlByCpuAsync(int topN = 30, CancellationToken ct = default);
    Task<IReadOnlyList<TopSqlInfo>> GetTopSqlByIoAsync(int topN = 30, CancellationToken ct = default);
}

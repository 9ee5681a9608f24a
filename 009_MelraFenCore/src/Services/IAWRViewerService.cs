/*
 * Covers AWR snapshot listing, top-SQL retrieval and text reports. The last two calls both take a
 * pair of snapshot ids and a required session.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IAWRViewerService
{
    /// <summary>
    /// This is the only member whose session is optional and defaults to null. lastN defaults to
    /// 20.
    /// </summary>
    Task<IReadOnlyList<AwrSnapshot>> GetSnapshotsAsync(int lastN = 20, IOracleSession? session = null, CancellationToken ct = default);
    Task<IReadOnlyList<AwrTopSql>> GetTopSqlBetweenSnapshotsAsync(long snapId1, long snapId2, int topN, IOracleSession session, CancellationToken ct = default);
    Task<string> GenerateTextReportAsync(long snapId1, long snapId2, IOracleSession session, CancellationToken ct = default);
}

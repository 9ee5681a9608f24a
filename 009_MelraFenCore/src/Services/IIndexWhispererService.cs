/*
 * Lists indexes, produces IndexRecommendation items for a table, and enables monitoring on one
 * index, each through a session. In all three members the object name comes before the owner.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IIndexWhispererService
{
    Task<IReadOnlyList<IndexInfo>> GetIndexesAsync(string tableName, string owner, IOracleSession session, CancellationToken ct = default);
    Task<IReadOnlyList<IndexRecommendation>> AnalyzeAsync(string tableName, string owner, IOracleSession session, CancellationToken ct = default);
    Task<bool> EnableMonitoringAsync(string indexName, string owner, IOracleSession session, CancellationToken ct = default);
}

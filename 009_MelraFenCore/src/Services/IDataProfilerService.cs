/*
 * Builds a TableProfile for one owner's table through a supplied IOracleSession.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IDataProfilerService
{
    Task<TableProfile> ProfileTableAsync(string owner, string tableName, IOracleSession session, CancellationToken ct = default);
}

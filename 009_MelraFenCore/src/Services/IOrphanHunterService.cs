/*
 * Returns OrphanResult lists for one owner through a supplied IOracleSession.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IOrphanHunterService
{
    Task<IReadOnlyList<OrphanResult>> FindOrphansAsync(string owner, IOracleSession session, CancellationToken ct = default);
}

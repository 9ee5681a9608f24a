/*
 * Returns one DependNode for an owner and object name, read through a session.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IDependTreeService
{
    Task<DependNode> GetDependenciesAsync(string owner, string name, IOracleSession session,
        CancellationToken ct = default);
}

using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Abstractions;

/// <summary>
/// Reads a session's effective standing privileges. The one provider-specific
/// step behind <see cref="IAccountPrivileges"/>.
/// </summary>
public interface IAccountPrivilegeReader
{
    /// <summary>
    /// Asynchronous because it queries through the session; judging the result afterwards is
    /// synchronous.
    /// </summary>
    Task<IAccountPrivileges> ReadAsync(IDbSession session, CancellationToken ct = default);
}

/*
 * Loads a package's SpecBodyPair and parses its SpecItem list. Each call takes an owner, a package
 * name and a session.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface ISpecBodyService
{
    Task<SpecBodyPair> LoadAsync(string owner, string packageName, IOracleSession session, CancellationToken ct = default);
    Task<IReadOnlyList<SpecItem>> ParseItemsAsync(string owner, string packageName, IOracleSession session, CancellationToken ct = default);
}

/*
 * Lists invalid objects and recompiles them, either all of an owner's objects with optional
 * (current, total, name) progress, or one object named by owner, name and type.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IRecompileChainService
{
    /// <summary>
    /// Owner and session both default to null here. The two recompile calls require them.
    /// </summary>
    Task<IReadOnlyList<InvalidObject>> GetInvalidObjectsAsync(
        string? owner = null,
        IOracleSession? session = null,
        CancellationToken ct = default);

    Task<IReadOnlyList<RecompileResult>> RecompileAllAsync(
        string owner,
        IOracleSession session,
        IProgress<(int current, int total, string name)>? progress = null,
        CancellationToken ct = default);

    Task<RecompileResult> RecompileObjectAsync(
        string owner,
        string name,
        string objectType,
        IOracleSession session,
        CancellationToken ct = default);
}

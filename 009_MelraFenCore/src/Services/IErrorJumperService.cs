/*
 * Reads compile errors and object source. The per-object calls need owner, name, object type and
 * an IOracleSession.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IErrorJumperService
{
    /// <summary>
    /// Both filters default to null. This is the only member without a session parameter.
    /// </summary>
    Task<IReadOnlyList<CompileError>> GetErrorsAsync(string? owner = null, string? objectName = null,
        CancellationToken ct = default);

    Task<IReadOnlyList<CompileError>> GetErrorsForObjectAsync(string owner, string name, string objectType,
        IOracleSession session, CancellationToken ct = default);

    Task<string> GetObjectSourceAsync(string owner, string name, string objectType,
        IOracleSession session, CancellationToken ct = default);
}

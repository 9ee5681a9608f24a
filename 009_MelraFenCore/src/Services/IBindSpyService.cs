/*
 * Returns BindCapture lists through a supplied IOracleSession. Entries are looked up either by SQL
 * id or by a partial SQL text string.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IBindSpyService
{
    Task<IReadOnlyList<BindCapture>> GetBindCapturesAsync(string sqlId, IOracleSession session,
        CancellationToken ct = default);

    Task<IReadOnlyList<BindCapture>> SearchBySqlTextAsync(string partialSql, IOracleSession session,
        CancellationToken ct = default);
}

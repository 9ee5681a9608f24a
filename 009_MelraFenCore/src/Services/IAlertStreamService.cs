/*
 * Exposes an async stream of strings read through a supplied IOracleSession. Callers consume it
 * with await foreach and can cancel it through ct.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IAlertStreamService
{
    IAsyncEnumerable<string> StreamAsync(
        IOracleSession session,
        CancellationToken ct = default);
}

/*
 * Enables, disables and reads output lines through a session, or polls and hands each batch of
 * lines to a callback.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IOutputStreamService
{
    Task EnableAsync(IOracleSession session, CancellationToken ct = default);
    Task DisableAsync(IOracleSession session, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetLinesAsync(IOracleSession session, CancellationToken ct = default);
    /// <summary>
    /// The interval is optional. Starting and stopping polling are synchronous, and StopPolling
    /// takes no session.
    /// </summary>
    void StartPolling(IOracleSession session, Action<IReadOnlyList<string>> onLines, TimeSpan? interval = null);
    void StopPolling();
}

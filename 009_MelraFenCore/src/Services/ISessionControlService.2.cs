/*
 * Lists user sessions, and kills or toggles tracing on one session named by its sid and serial
 * strings. Each action returns a bool result.
 */
namespace MelraFen.Core.Services;

public interface ISessionControlService
{
    Task<IReadOnlyList<SessionDetail>> GetUserSessionsAsync(CancellationToken ct = default);
    Task<bool> KillSessionAsync(string sid, string serial, CancellationToken ct = default);
    Task<bool> TraceOnAsync(string sid, string serial, CancellationToken ct = default);
    Task<bool> TraceOffAsync(string sid, string serial, CancellationToken ct = default);
}

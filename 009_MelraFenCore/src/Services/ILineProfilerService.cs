/*
 * StartAsync returns a long run id, which StopAsync and GetResultsAsync then take, so a run must
 * be started before it can be stopped or read. ListRunsAsync returns earlier run ids paired with
 * their start times.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface ILineProfilerService
{
    Task<long> StartAsync(IOracleSession session, CancellationToken ct = default);
    Task StopAsync(long runId, IOracleSession session, CancellationToken ct = default);
    Task<ProfileRun> GetResultsAsync(long runId, IOracleSession session, CancellationToken ct = default);
    Task<IReadOnlyList<(long runId, DateTime startedAt)>> ListRunsAsync(IOracleSession session, CancellationToken ct = default);
}

/*
 * Lists scheduler jobs and enables, disables, runs, stops or drops one job by name. Job actions
 * are returned wrapped in a QueryOutcome from MelraFen.Abstractions rather than as a bare list, so
 * callers unwrap the outcome before reading the actions.
 */
namespace MelraFen.Core.Services;

public interface ISchedulerService
{
    Task<IReadOnlyList<SchedulerJob>> GetJobsAsync(CancellationToken ct = default);
    Task EnableJobAsync(string jobName, CancellationToken ct = default);
    Task DisableJobAsync(string jobName, CancellationToken ct = default);
    Task RunJobAsync(string jobName, CancellationToken ct = default);
    Task StopJobAsync(string jobName, CancellationToken ct = default);
    Task DropJobAsync(string jobName, CancellationToken ct = default);
    Task<MelraFen.Abstractions.QueryOutcome<IReadOnlyList<SchedulerJobAction>>> GetJobActionsAsync(
        CancellationToken ct = default);
}

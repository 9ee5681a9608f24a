/*
 * Reads and controls Oracle DBMS_SCHEDULER jobs through one IOracleSession. The two listing
 * methods query ALL_SCHEDULER_JOBS and map each DataRow to a record. The control methods each send
 * one anonymous PL/SQL block with the job name embedded as a string literal. GetJobsAsync passes
 * the raw result to QueryFailureGuard.RequireTable, while GetJobActionsAsync returns failures
 * inside a QueryOutcome built with the error classifier.
 */
using MelraFen.Abstractions;
using MelraFen.Core.Connection;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Services;

public class SchedulerService : ISchedulerService
{
    private readonly IOracleSession _session;
    private readonly IDbErrorClassifier _errorClassifier;

    public SchedulerService(IOracleSession session, IDbErrorClassifier? errorClassifier = null)
    {
        _session = session;
        // When no classifier is injected, an Oracle classifier is created here, so the field is
        // never null after construction.
        _errorClassifier = errorClassifier
            ?? new MelraFen.Core.Capabilities.Oracle.OracleErrorClassifier();
    }

    public async Task<IReadOnlyList<SchedulerJob>> GetJobsAsync(CancellationToken ct = default)
    {
        var dt = QueryFailureGuard.RequireTable(await _session.ExecuteAsync(
            "SELECT JOB_NAME, JOB_TYPE, STATE AS STATUS, NVL(REPEAT_INTERVAL,'(1회성)') AS REPEAT_INTERVAL, LAST_START_DATE, NEXT_RUN_DATE, NVL(RUN_COUNT,0) AS RUN_COUNT, NVL(FAILURE_COUNT,0) AS FAILURE_COUNT FROM ALL_SCHEDULER_JOBS ORDER BY JOB_NAME",
            ct), "스케줄러 잡 목록(ALL_SCHEDULER_JOBS)");
        // DBNull text columns become empty strings through DBNull.ToString, and null dates stay
        // null. Counts are converted with ToString and TryParse so any numeric provider type
        // becomes a long, with 0 if parsing fails.
        return dt.Rows.Cast<System.Data.DataRow>().Select(r => new SchedulerJob(
            r["JOB_NAME"]?.ToString() ?? "",
            r["JOB_TYPE"]?.ToString() ?? "",
            r["STATUS"]?.ToString() ?? "",
            r["REPEAT_INTERVAL"]?.ToString() ?? "",
            r["LAST_START_DATE"] != DBNull.Value ? Convert.ToDateTime(r["LAST_START_DATE"]) : null,
            r["NEXT_RUN_DATE"] != DBNull.Value ? Convert.ToDateTime(r["NEXT_RUN_DATE"]) : null,
            long.TryParse(r["RUN_COUNT"]?.ToString(), out var rc) ? rc : 0,
            long.TryParse(r["FAILURE_COUNT"]?.ToString(), out var fc) ? fc : 0))
            .ToList().AsReadOnly();
    }

    /// <summary>
    /// Each single quote in the name is doubled so it stays inside the PL/SQL literal, for example
    /// O'HARA becomes 'O''HARA'. A null name gives an empty literal.
    /// </summary>
    public async Task EnableJobAsync(string jobName, CancellationToken ct = default)
        => await _session.ExecuteAsync($"BEGIN DBMS_SCHEDULER.ENABLE('{jobName?.Replace("'", "''")}'); END;", ct);

    public async Task DisableJobAsync(string jobName, CancellationToken ct = default)
        => await _session.ExecuteAsync($"BEGIN DBMS_SCHEDULER.DISABLE('{jobName?.Replace("'", "''")}'); END;", ct);

    /// <summary>
    /// USE_CURRENT_SESSION=&gt;FALSE runs the job in a separate scheduler job process instead of
    /// the calling session.
    /// </summary>
    public async Task RunJobAsync(string jobName, CancellationToken ct = default)
        => await _session.ExecuteAsync($"BEGIN DBMS_SCHEDULER.RUN_JOB('{jobName?.Replace("'", "''")}', USE_CURRENT_SESSION=>FALSE); END;", ct);

    /// <summary>
    /// FORCE=&gt;TRUE asks the scheduler to end the running job forcibly rather than through a
    /// normal stop request.
    /// </summary>
    public async Task StopJobAsync(string jobName, CancellationToken ct = default)
        => await _session.ExecuteAsync($"BEGIN DBMS_SCHEDULER.STOP_JOB('{jobName?.Replace("'", "''")}', FORCE=>TRUE); END;", ct);

    public async Task DropJobAsync(string jobName, CancellationToken ct = default)
        => await _session.ExecuteAsync($"BEGIN DBMS_SCHEDULER.DROP_JOB('{jobName?.Replace("'", "''")}'); END;", ct);

    public async Task<QueryOutcome<IReadOnlyList<SchedulerJobAction>>> GetJobActionsAsync(
        CancellationToken ct = default)
    {
        var outcome = MelraFen.Core.Models.QueryResultBridge.ToTableOutcome(
            await _session.ExecuteAsync(
                "SELECT JOB_NAME, JOB_TYPE, JOB_ACTION, PROGRAM_NAME FROM ALL_SCHEDULER_JOBS ORDER BY JOB_NAME",
                ct),
            _errorClassifier);
        // On failure, the table outcome's Failure and MissingFeature are passed through unchanged
        // under the list result type.
        if (!outcome.TryGetValue(out var dt))
            return QueryOutcome<IReadOnlyList<SchedulerJobAction>>.Failed(outcome.Failure, outcome.MissingFeature);
        // Unlike GetJobsAsync, DBNull becomes null here rather than an empty string, so callers
        // can tell a missing action or program apart from an empty one.
        var jobs = dt.Rows.Cast<System.Data.DataRow>().Select(r => new SchedulerJobAction(
            r["JOB_NAME"]?.ToString() ?? "",
            r["JOB_TYPE"] == DBNull.Value ? null : r["JOB_TYPE"]?.ToString(),
            r["JOB_ACTION"] == DBNull.Value ? null : r["JOB_ACTION"]?.ToString(),
            r["PROGRAM_NAME"] == DBNull.Value ? null : r["PROGRAM_NAME"]?.ToString()))
            .ToList().AsReadOnly();
        return QueryOutcome<IReadOnlyList<SchedulerJobAction>>.Ok(jobs);
    }
}

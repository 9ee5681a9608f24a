/*
 * Builds and compares Oracle execution plans. GetPlanHistoryAsync reads up to ten plan hash and
 * snapshot rows for a SQL ID from the AWR history views. It then loads each plan's steps with a
 * separate query through GetPlanStepsAsync. GetCurrentPlanAsync turns the session's plan rows into
 * a snapshot. ComparePlansAsync lists the differences between two snapshots by pairing their steps
 * on Id.
 */
using System.Data;
using System.Text.RegularExpressions;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public class PlanDiffService : IPlanDiffService
{
    private readonly IOracleSession _session;

    /// <summary>
    /// The SQL ID goes in as a bind variable, but it must still be non-blank and letters or digits
    /// only, so "abc-1" throws.
    /// </summary>
    private static void ValidateSqlId(string sqlId)
    {
        if (string.IsNullOrWhiteSpace(sqlId))
            throw new ArgumentException("식별자가 비어 있습니다.");
        if (!Regex.IsMatch(sqlId, @"^[A-Za-z0-9]+$"))
            throw new ArgumentException($"유효하지 않은 SQL ID: {sqlId}");
    }

    public PlanDiffService(IOracleSession session) => _session = session;

    public async Task<IReadOnlyList<ExecutionPlanSnapshot>> GetPlanHistoryAsync(
        string sqlId, IOracleSession session, CancellationToken ct = default)
    {
        ValidateSqlId(sqlId);

        // Groups by plan hash and snapshot start time and averages elapsed time per execution.
        // NULLIF turns zero executions into a NULL average rather than a division error. The
        // newest ten rows are kept.
        var dt = QueryFailureGuard.RequireTable(await session.ExecuteAsync(
            "SELECT DISTINCT p.PLAN_HASH_VALUE, sn.BEGIN_INTERVAL_TIME," +
            "        ROUND(SUM(s.ELAPSED_TIME_DELTA)/NULLIF(SUM(s.EXECUTIONS_DELTA),0)) ELAPSED_AVG" +
            " FROM DBA_HIST_SQL_PLAN p" +
            " JOIN DBA_HIST_SQLSTAT s ON s.SQL_ID=p.SQL_ID AND s.PLAN_HASH_VALUE=p.PLAN_HASH_VALUE" +
            " JOIN DBA_HIST_SNAPSHOT sn ON sn.SNAP_ID=s.SNAP_ID" +
            " WHERE p.SQL_ID = :sqlId GROUP BY p.PLAN_HASH_VALUE, sn.BEGIN_INTERVAL_TIME" +
            " ORDER BY sn.BEGIN_INTERVAL_TIME DESC FETCH FIRST 10 ROWS ONLY",
            new Dictionary<string, object?> { ["sqlId"] = sqlId }, ct),
            "DBA_HIST_SQL_PLAN 실행계획 이력");

        var snapshots = new System.Collections.Generic.List<ExecutionPlanSnapshot>();
        foreach (DataRow row in dt.Rows)
        {
            var hashVal = row["PLAN_HASH_VALUE"]?.ToString() ?? "";
            // Steps are queried once per row, so a plan hash seen in several snapshots has its
            // steps fetched again for each one.
            var steps   = await GetPlanStepsAsync(session, sqlId, hashVal, ct);
            // ELAPSED_TIME_DELTA is in microseconds, so 2500000 becomes 2500 ms. The query rounds
            // the average to a whole number; NULL fails the parse and leaves the time null.
            long? avgExecMs = long.TryParse(row["ELAPSED_AVG"]?.ToString(), out var avg) ? avg / 1000 : null;
            // Rows whose start time does not parse are dropped after their steps were already
            // fetched. Kept snapshots stay newest first.
            if (DateTime.TryParse(row["BEGIN_INTERVAL_TIME"]?.ToString(), out var dt2))
                snapshots.Add(new ExecutionPlanSnapshot(sqlId, dt2, steps, avgExecMs));
        }
        return snapshots.AsReadOnly();
    }

    public Task<PlanDiffResult> ComparePlansAsync(string sqlId,
        ExecutionPlanSnapshot plan1, ExecutionPlanSnapshot plan2, CancellationToken ct = default)
    {
        var deltas = new System.Collections.Generic.List<string>();

        // Removed steps show up only through this count line, because the loop below walks only
        // plan2's steps.
        if (plan1.Steps.Count != plan2.Steps.Count)
            deltas.Add($"실행 단계 수 변경: {plan1.Steps.Count} → {plan2.Steps.Count}");

        // ToDictionary throws on a repeated Id. For example, two history rows whose ID failed to
        // parse would both map to 0.
        var steps1 = plan1.Steps.ToDictionary(s => s.Id);
        var steps2 = plan2.Steps.ToDictionary(s => s.Id);

        foreach (var (id, s2) in steps2)
        {
            if (!steps1.TryGetValue(id, out var s1))
                deltas.Add($"새 단계 추가: {s2.Operation}");
            else
            {
                if (s1.Operation != s2.Operation)
                    deltas.Add($"단계 {id} 변경: {s1.Operation} → {s2.Operation}");
                // Cost changes count only when both costs are known and differ by more than 100.
                // For example, 250 to 400 is reported, while 250 to 340 is not.
                if (s1.Cost.HasValue && s2.Cost.HasValue && Math.Abs((long)(s1.Cost - s2.Cost)!) > 100)
                    deltas.Add($"단계 {id} Cost 변경: {s1.Cost} → {s2.Cost}");
            }
        }

        var hasChanges = deltas.Any();
        return Task.FromResult(new PlanDiffResult(sqlId, plan1, plan2, hasChanges, deltas.AsReadOnly()));
    }

    public async Task<ExecutionPlanSnapshot> GetCurrentPlanAsync(string sql,
        IOracleSession session, CancellationToken ct = default)
    {
        var dt = await session.GetExecutionPlanAsync(sql, ct);
        // Step Ids here are row positions 0, 1, 2 and so on, not an ID column. ComparePlansAsync
        // pairs them with history steps that have the same number. A PARENT_ID that does not parse
        // becomes 0.
        var steps = dt.Rows.Cast<System.Data.DataRow>().Select((r, i) => new PlanStep(
            i, int.TryParse(r["PARENT_ID"]?.ToString(), out var p) ? p : 0,
            r["OPERATION"]?.ToString() ?? "", r["OPTIONS"]?.ToString() ?? "",
            r["OBJECT_NAME"]?.ToString() ?? "",
            long.TryParse(r["CARDINALITY"]?.ToString(), out var c) ? c : null,
            long.TryParse(r["COST"]?.ToString(), out var cost) ? cost : null,
            long.TryParse(r["BYTES"]?.ToString(), out var b) ? b : null)).ToList().AsReadOnly();

        // The snapshot is labelled "current", stamped with local time and carries no average time.
        return new ExecutionPlanSnapshot("current", DateTime.Now, steps, null);
    }

    private static async Task<IReadOnlyList<PlanStep>> GetPlanStepsAsync(
        IOracleSession session, string sqlId, string hashVal, CancellationToken ct)
    {
        // This check runs again here because this helper builds its own bound query. Rows come
        // back in ID order.
        ValidateSqlId(sqlId);
        var dt = QueryFailureGuard.RequireTable(await session.ExecuteAsync(
            $@"SELECT ID, PARENT_ID, OPERATION, OPTIONS, OBJECT_NAME, CARDINALITY, COST, BYTES " +
            $@"FROM DBA_HIST_SQL_PLAN WHERE SQL_ID = :sqlId AND PLAN_HASH_VALUE = :planHash " +
            $@"ORDER BY ID",
            new Dictionary<string, object?> { ["sqlId"] = sqlId, ["planHash"] = hashVal }, ct),
            $"DBA_HIST_SQL_PLAN 실행계획 단계(PLAN_HASH_VALUE={hashVal})");

        return dt.Rows.Cast<System.Data.DataRow>().Select(r => new PlanStep(
            int.TryParse(r["ID"]?.ToString(), out var id) ? id : 0,
            int.TryParse(r["PARENT_ID"]?.ToString(), out var p) ? p : 0,
            r["OPERATION"]?.ToString() ?? "", r["OPTIONS"]?.ToString() ?? "",
            r["OBJECT_NAME"]?.ToString() ?? "",
            long.TryParse(r["CARDINALITY"]?.ToString(), out var c) ? c : null,
            long.TryParse(r["COST"]?.ToString(), out var cost) ? cost : null,
            long.TryParse(r["BYTES"]?.ToString(), out var b) ? b : null)).ToList().AsReadOnly();
    }
}

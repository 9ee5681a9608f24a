/*
 * Reads the plan history for a SQL id and the current plan for SQL text through a session.
 * Comparing two ExecutionPlanSnapshot values takes no session.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IPlanDiffService
{
    Task<IReadOnlyList<ExecutionPlanSnapshot>> GetPlanHistoryAsync(string sqlId, IOracleSession session, CancellationToken ct = default);
    Task<PlanDiffResult> ComparePlansAsync(string sqlId, ExecutionPlanSnapshot plan1, ExecutionPlanSnapshot plan2, CancellationToken ct = default);
    Task<ExecutionPlanSnapshot> GetCurrentPlanAsync(string sql, IOracleSession session, CancellationToken ct = default);
}

/*
 * Declares one cancellable call that builds an OptimizationResult from SQL text and an
 * IOracleSession.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IAIOptimizationService
{
    Task<OptimizationResult> SuggestAsync(string sql, IOracleSession session, CancellationToken ct = default);
}

/*
 * Immutable record holding SQL, a plan summary and read-only suggestions.
 */
namespace MelraFen.Core.Services;

    public record class OptimizationResult(string Sql, string ExecutionPlanSummary, System.Collections.Generic.IReadOnlyList<MelraFen.Core.Services.OptimizationSuggestion> Suggestions);

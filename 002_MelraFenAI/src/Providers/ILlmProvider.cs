namespace MelraFen.AI.Providers;

/// <summary>
/// LLM 프로바이더 추상화 인터페이스
/// </summary>
public interface ILlmProvider
{
    string Name { get; }
    Task<bool> IsAvailableAsync(CancellationToken ct = default);
    /// <summary>
    /// Implementations may throw on failure, and LlmSqlOptimizer catches that and moves on to the
    /// next provider.
    /// </summary>
    Task<string> OptimizeSqlAsync(string sql, string executionPlan, CancellationToken ct = default);
}

/*
 * Produces SQL tuning advice by trying each configured LLM provider in order, and falls back to
 * the local rule-based SqlOptimizer when none of them answers. CreateFromSettings builds the
 * provider list from AiSettings. It adds a provider only when that provider's API key is
 * non-blank, so providers without a key never reach OptimizeAsync. Callers read the UsedLlm flag
 * to decide between LlmOutput and RuleHints.
 */
using MelraFen.AI.Providers;
using MelraFen.Core.Models;
using MelraFen.Core.Optimization;

namespace MelraFen.AI;

/// <summary>
/// LLM을 이용한 SQL 최적화 서비스
/// </summary>
public class LlmSqlOptimizer
{
    /// <summary>
    /// List order is the try order, and OptimizeAsync returns at the first provider that succeeds.
    /// </summary>
    private readonly List<ILlmProvider> _providers;
    private readonly SqlOptimizer _ruleOptimizer = new();

    public LlmSqlOptimizer(IEnumerable<ILlmProvider> providers)
    {
        _providers = providers.ToList();
    }

    /// <summary>
    /// 설정을 기반으로 프로바이더 자동 구성
    /// </summary>
    public static LlmSqlOptimizer CreateFromSettings(AiSettings settings)
    {
        // Claude is added before OpenAI, so Claude is tried first when both keys are set. With
        // neither key set the list is empty and every call goes straight to the rule fallback.
        var providers = new List<ILlmProvider>();

        if (!string.IsNullOrWhiteSpace(settings.ClaudeApiKey))
            providers.Add(new ClaudeProvider(new LlmProviderSettings
            {
                ApiKey = settings.ClaudeApiKey,
                BaseUrl = settings.ClaudeBaseUrl,
                Model = settings.ClaudeModel
            }));

        if (!string.IsNullOrWhiteSpace(settings.OpenAiApiKey))
            providers.Add(new OpenAiProvider(new LlmProviderSettings
            {
                ApiKey = settings.OpenAiApiKey,
                BaseUrl = settings.OpenAiBaseUrl,
                Model = settings.OpenAiModel
            }));

        return new LlmSqlOptimizer(providers);
    }

    public async Task<LlmOptimizationResult> OptimizeAsync(
        string sql,
        string executionPlanText = "",
        CancellationToken ct = default)
    {
        // 1차: LLM 시도
        foreach (var provider in _providers)
        {
            // Any exception from the availability check or the request is swallowed, including a
            // failed status or unexpected JSON, and the loop moves to the next provider.
            try
            {
                // ClaudeProvider and OpenAiProvider both probe the network here, so each call can
                // cost an extra round trip per provider.
                if (!await provider.IsAvailableAsync(ct)) continue;
                var llmResult = await provider.OptimizeSqlAsync(sql, executionPlanText, ct);
                return new LlmOptimizationResult
                {
                    Source = provider.Name,
                    UsedLlm = true,
                    LlmOutput = llmResult
                };
            }
            catch { /* 다음 프로바이더로 */ }
        }

        // 2차: 룰 기반 폴백
        var ruleHints = _ruleOptimizer.Analyze(sql);
        // Reached only when no provider returned text, so LlmOutput stays null and RuleHints
        // carries the analyzer's hints.
        return new LlmOptimizationResult
        {
            Source = "규칙 기반 (오프라인)",
            UsedLlm = false,
            RuleHints = ruleHints
        };
    }
}

public class LlmOptimizationResult
{
    public string Source { get; set; } = string.Empty;
    public bool UsedLlm { get; set; }
    public string? LlmOutput { get; set; }
    /// <summary>
    /// Defaults to an empty list, so it is non-null even when an LLM answered.
    /// </summary>
    public List<OptimizationHint> RuleHints { get; set; } = [];
}

public class AiSettings
{
    public string ClaudeApiKey { get; set; } = string.Empty;
    public string ClaudeBaseUrl { get; set; } = string.Empty;
    public string ClaudeModel { get; set; } = "claude-sonnet-4-6";
    public string OpenAiApiKey { get; set; } = string.Empty;
    public string OpenAiBaseUrl { get; set; } = string.Empty;
    public string OpenAiModel { get; set; } = "gpt-4o";
}

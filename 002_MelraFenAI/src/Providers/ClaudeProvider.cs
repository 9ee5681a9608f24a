/*
 * Gets Oracle SQL tuning advice in Korean from the Anthropic Messages API, as one ILlmProvider
 * used by LlmSqlOptimizer. The constructor sets the base address, timeout and auth headers once on
 * a private HttpClient, which both async methods share. IsAvailableAsync probes the models
 * endpoint. OptimizeSqlAsync posts one user message built by BuildPrompt and returns the text of
 * the first content block.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace MelraFen.AI.Providers;

/// <summary>
/// Anthropic Claude API 연동
/// </summary>
public class ClaudeProvider : ILlmProvider
{
    private readonly HttpClient _http;
    private readonly LlmProviderSettings _settings;

    public string Name => "Claude (Anthropic)";

    public ClaudeProvider(LlmProviderSettings settings)
    {
        _settings = settings;
        // A blank BaseUrl falls back to the public endpoint. A non-blank value must be an absolute
        // URI, or the Uri constructor throws. The timeout comes from TimeoutSeconds, which is 30
        // by default.
        _http = new HttpClient
        {
            BaseAddress = new Uri(string.IsNullOrWhiteSpace(settings.BaseUrl)
                ? "https://api.anthropic.com"
                : settings.BaseUrl),
            Timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds)
        };
        // These are set as default headers, so every request from this client carries the key and
        // the API version.
        _http.DefaultRequestHeaders.Add("x-api-key", settings.ApiKey);
        _http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
    }

    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        // A blank key returns false without making any network call.
        if (string.IsNullOrWhiteSpace(_settings.ApiKey)) return false;
        try
        {
            // 실제 호출 대신 모델 목록 endpoint로 연결 확인
            using var resp = await _http.GetAsync("/v1/models", ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<string> OptimizeSqlAsync(
        string sql,
        string executionPlan,
        CancellationToken ct = default)
    {
        var model = string.IsNullOrWhiteSpace(_settings.Model) ? "claude-sonnet-4-6" : _settings.Model;

        var prompt = BuildPrompt(sql, executionPlan);

        var request = new
        {
            model,
            max_tokens = 2048,
            messages = new[]
            {
                new { role = "user", content = prompt }
            }
        };

        var resp = await _http.PostAsJsonAsync("/v1/messages", request, ct);
        // A failed status throws HttpRequestException, which LlmSqlOptimizer catches before moving
        // to the next provider.
        resp.EnsureSuccessStatusCode();

        var json = await resp.Content.ReadAsStreamAsync(ct);
        using var doc = await JsonDocument.ParseAsync(json, cancellationToken: ct);
        // Only content[0] is read. A missing text property makes GetProperty throw, and a JSON
        // null text becomes the fixed fallback string.
        return doc.RootElement
            .GetProperty("content")[0]
            .GetProperty("text")
            .GetString() ?? "응답 없음";
    }

    private static string BuildPrompt(string sql, string executionPlan)
    {
        return $"""
            당신은 Oracle SQL 최적화 전문가입니다.
            아래 SQL과 실행계획을 분석하고 최적화된 SQL과 개선 이유를 한국어로 설명해 주세요.

            ## 원본 SQL
            ```sql
            {sql}
            ```

            ## 실행계획
            ```
            {executionPlan}
            ```

            ## 출력 형식
            1. **문제점 분석**: 성능 이슈 목록
            2. **최적화된 SQL**: 개선된 SQL 코드
            3. **개선 이유**: 각 변경사항 설명
            """;
    }
}

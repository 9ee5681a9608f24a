/*
 * Gets Oracle SQL tuning advice from an OpenAI-style chat completions endpoint. It follows
 * ClaudeProvider but uses Bearer authentication and adds a system message. The constructor
 * configures a private HttpClient shared by IsAvailableAsync, which probes the models endpoint,
 * and by OptimizeSqlAsync, which returns the first choice's message content.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace MelraFen.AI.Providers;

/// <summary>
/// OpenAI / OpenAI 호환 API 연동 (GPT-4, Ollama 등 포함)
/// </summary>
public class OpenAiProvider : ILlmProvider
{
    private readonly HttpClient _http;
    private readonly LlmProviderSettings _settings;

    public string Name => "OpenAI (GPT)";

    public OpenAiProvider(LlmProviderSettings settings)
    {
        _settings = settings;
        // A blank BaseUrl uses the public host. Any other value replaces it, so a compatible
        // server can be targeted.
        _http = new HttpClient
        {
            BaseAddress = new Uri(string.IsNullOrWhiteSpace(settings.BaseUrl)
                ? "https://api.openai.com"
                : settings.BaseUrl),
            Timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds)
        };
        // The key is formatted into a Bearer header once, so every request from this client sends
        // it.
        _http.DefaultRequestHeaders.Add("Authorization", $"Bearer {settings.ApiKey}");
    }

    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_settings.ApiKey)) return false;
        try
        {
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
        // A blank Model falls back to the built-in default model name.
        var model = string.IsNullOrWhiteSpace(_settings.Model) ? "gpt-4o" : _settings.Model;

        var request = new
        {
            model,
            max_tokens = 2048,
            messages = new[]
            {
                new { role = "system", content = "당신은 Oracle SQL 최적화 전문가입니다. 한국어로 답변하세요." },
                new { role = "user", content = $"SQL:\n{sql}\n\n실행계획:\n{executionPlan}\n\n문제점과 최적화된 SQL을 제시하세요." }
            }
        };

        var resp = await _http.PostAsJsonAsync("/v1/chat/completions", request, ct);
        resp.EnsureSuccessStatusCode();

        var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        // Reads choices[0].message.content. An empty choices array throws, and the exception
        // propagates to the caller.
        return doc.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString() ?? "응답 없음";
    }
}

using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MelraFen.Core.Services;

public class NL2SqlService : INL2SqlService
{
    private readonly string? _apiKey;
    private readonly string _provider;

    public NL2SqlService(string? apiKey = null, string provider = "openai")
    {
        _apiKey = apiKey;
        _provider = provider;
    }

    /// <summary>
    /// A whitespace-only key counts as unset. Both public methods then return a message without
    /// calling any service.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_apiKey);

    public async Task<NL2SqlResult> GenerateSqlAsync(string naturalLanguageQuery, string schemaContext,
        CancellationToken ct = default)
    {
        if (!IsConfigured)
            return new NL2SqlResult("", "API 키를 설정하세요 (도구 > 옵션 > AI 설정)", false, "Not configured");

        var prompt = $"""
            다음 Oracle 스키마 컨텍스트를 참고하여 자연어 요청을 Oracle SQL로 변환하세요.

            [스키마 컨텍스트]
            {schemaContext}

            [요청]
            {naturalLanguageQuery}

            SQL만 출력하고 설명은 별도 줄에 작성하세요. 형식:
            SQL:
            <sql_here>

            설명:
            <explanation_here>
            """;

        try
        {
            // If a marker is missing, ExtractSection returns the whole reply, so the SQL and the
            // explanation can both hold the full text.
            var response = await CallLlmAsync(prompt, ct);
            var sql = ExtractSection(response, "SQL:");
            var explanation = ExtractSection(response, "설명:");
            return new NL2SqlResult(sql.Trim(), explanation.Trim(), true, null);
        }
        catch (Exception ex)
        {
            // Every failure becomes a failed result instead of a throw. This covers network, JSON
            // and missing-property errors, and also cancellation.
            return new NL2SqlResult("", $"LLM 오류: {ex.Message}", false, ex.Message);
        }
    }

    public async Task<string> ReviewSqlAsync(string sql, string schemaContext, CancellationToken ct = default)
    {
        if (!IsConfigured) return "API 키를 설정하세요.";

        var prompt = $"""
            다음 Oracle SQL을 리뷰하고 개선점을 제안하세요.

            [스키마 컨텍스트]
            {schemaContext}

            [SQL]
            {sql}

            리뷰 항목: 성능 문제, 인덱스 활용, NULL 처리, 가독성, 잠재적 오류
            """;

        try { return await CallLlmAsync(prompt, ct); }
        catch (Exception ex) { return $"리뷰 실패: {ex.Message}"; }
    }

    private async Task<string> CallLlmAsync(string prompt, CancellationToken ct)
    {
        // The client lives for one call only, so the auth headers added below reach this request
        // alone.
        using var http = new HttpClient();

        // Only the exact, case-sensitive "claude" goes here. Any other provider value is sent to
        // the OpenAI endpoint.
        if (_provider == "claude")
        {
            var body = new { model = "claude-haiku-4-5-20251001", max_tokens = 2048,
                messages = new[] { new { role = "user", content = prompt } } };
            http.DefaultRequestHeaders.Add("x-api-key", _apiKey);
            http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var resp  = await http.PostAsync("https://api.anthropic.com/v1/messages", content, ct);
            // The status code is not checked. A reply without the expected properties makes
            // GetProperty throw, and both public callers turn that into a message.
            var json  = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct)).RootElement;
            return json.GetProperty("content")[0].GetProperty("text").GetString() ?? "";
        }
        else
        {
            var body = new { model = "gpt-4o-mini",
                messages = new[] { new { role = "user", content = prompt } } };
            http.DefaultRequestHeaders.Add("Authorization", $"Bearer {_apiKey}");
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var resp  = await http.PostAsync("https://api.openai.com/v1/chat/completions", content, ct);
            var json  = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct)).RootElement;
            return json.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
        }
    }

    /// <summary>
    /// Returns the text after the marker, up to the nearest later marker or the end. Example:
    /// "SQL:\nSELECT 1\n설명:\nx" with "SQL:" gives start 4 and end 14, so the result is "SELECT 1".
    /// </summary>
    private static string ExtractSection(string text, string marker)
    {
        var idx = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return text;
        var start = idx + marker.Length;
        // The search starts one past start, and the Where drops misses (-1).
        var possibleEnds = new[] { "SQL:", "설명:", "---" }
            .Select(m => text.IndexOf(m, start + 1, StringComparison.OrdinalIgnoreCase))
            .Where(i => i > start);
        var end = possibleEnds.DefaultIfEmpty(text.Length).Min();
        return text[start..end].Trim();
    }
}

using System.Text.Json;
using MelraFen.AI;
using MelraFen.AI.Providers;
using MelraFen.Core.Optimization;

namespace MelraFen.Tests.AI;

public class LlmSqlOptimizerTests
{
    private const string Sql = "SELECT * FROM emp WHERE ename = 'KING'";
    private const string Suggestion = "SELECT empno, ename FROM emp WHERE ename = :name";

    private static AiSettings Settings(string provider, string url, string key = "test-key") => provider == "claude"
        ? new AiSettings { ClaudeApiKey = key, ClaudeBaseUrl = url }
        : new AiSettings { OpenAiApiKey = key, OpenAiBaseUrl = url };

    private static List<string> RuleIds() => new SqlOptimizer().Analyze(Sql).Select(h => h.RuleId).ToList();

    [Theory]
    [InlineData("claude", "/v1/messages", "Claude (Anthropic)")]
    [InlineData("openai", "/v1/chat/completions", "OpenAI (GPT)")]
    public async Task Provider_sends_the_sql_to_the_endpoint_and_returns_its_suggestion(string provider, string path, string source)
    {
        using var endpoint = new StandInLlmEndpoint(Suggestion);

        var result = await LlmSqlOptimizer.CreateFromSettings(Settings(provider, endpoint.Url)).OptimizeAsync(Sql);

        Assert.True(result.UsedLlm);
        Assert.Equal(source, result.Source);
        Assert.Equal(Suggestion, result.LlmOutput);
        var post = Assert.Single(endpoint.Requests, r => r.Method == "POST");
        Assert.Equal(path, post.Path);
        var messages = JsonDocument.Parse(post.Body).RootElement.GetProperty("messages");
        Assert.Contains(messages.EnumerateArray(), m => m.GetProperty("content").GetString()!.Contains(Sql));
        if (provider == "claude") Assert.Equal("test-key", post.Headers["x-api-key"]);
        else Assert.Equal("Bearer test-key", post.Headers["Authorization"]);
    }

    [Theory]
    [InlineData("claude")]
    [InlineData("openai")]
    public async Task Failing_endpoint_gives_the_rule_hints(string provider)
    {
        using var endpoint = new StandInLlmEndpoint(Suggestion, failPosts: true);

        var result = await LlmSqlOptimizer.CreateFromSettings(Settings(provider, endpoint.Url)).OptimizeAsync(Sql);

        Assert.False(result.UsedLlm);
        Assert.Null(result.LlmOutput);
        Assert.NotEmpty(result.RuleHints);
        Assert.Equal(RuleIds(), result.RuleHints.Select(h => h.RuleId));
        Assert.Contains(endpoint.Requests, r => r.Method == "POST");
    }

    [Theory]
    [InlineData("claude")]
    [InlineData("openai")]
    public async Task Unreachable_endpoint_gives_the_rule_hints(string provider)
    {
        var url = $"http://127.0.0.1:{StandInLlmEndpoint.FreePort()}";

        var result = await LlmSqlOptimizer.CreateFromSettings(Settings(provider, url)).OptimizeAsync(Sql);

        Assert.False(result.UsedLlm);
        Assert.Equal(RuleIds(), result.RuleHints.Select(h => h.RuleId));
    }

    [Theory]
    [InlineData("claude")]
    [InlineData("openai")]
    public async Task No_api_key_gives_the_rule_hints_without_calling_the_endpoint(string provider)
    {
        using var endpoint = new StandInLlmEndpoint(Suggestion);

        var fromSettings = await LlmSqlOptimizer.CreateFromSettings(Settings(provider, endpoint.Url, key: "")).OptimizeAsync(Sql);
        var blankKey = new LlmProviderSettings { BaseUrl = endpoint.Url };
        ILlmProvider direct = provider == "claude" ? new ClaudeProvider(blankKey) : new OpenAiProvider(blankKey);
        var fromProvider = await new LlmSqlOptimizer([direct]).OptimizeAsync(Sql);

        foreach (var result in new[] { fromSettings, fromProvider })
        {
            Assert.False(result.UsedLlm);
            Assert.Equal(RuleIds(), result.RuleHints.Select(h => h.RuleId));
        }
        Assert.Empty(endpoint.Requests);
    }
}

/*
 * Connection settings each provider reads once in its constructor; TimeoutSeconds defaults to 30.
 */
namespace MelraFen.AI.Providers;

/// <summary>
/// LLM 프로바이더 설정
/// </summary>
public class LlmProviderSettings
{
    public string ApiKey { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; } = 30;
}

namespace MelraFen.Abstractions;

/// <summary>A view's own text, with how completely the provider could establish it.</summary>
/// <param name="Text">The definition, or <c>null</c> when none could be read.</param>
/// <param name="DictionaryLength">
/// The length of the definition as reported, or <c>null</c> when no length was read.
/// </param>
/// <param name="ConfirmedComplete">
/// <list type="bullet">
/// <item><description>
/// <c>true</c> — the length describes the definition itself.
/// </description></item>
/// <item><description>
/// <c>false</c> — the length comes from a bounded source and says nothing certain about the
/// definition itself.
/// </description></item>
/// <item><description>
/// <c>null</c> — genuinely unknown.
/// </description></item>
/// </list>
/// </param>
public sealed record ViewDefinitionInfo(
    string? Text,
    long? DictionaryLength,
    bool? ConfirmedComplete);

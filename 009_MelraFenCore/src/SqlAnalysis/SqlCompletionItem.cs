namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// A single autocomplete suggestion.
/// </summary>
public sealed record SqlCompletionItem(string Text, string Description, SqlCompletionKind Kind);

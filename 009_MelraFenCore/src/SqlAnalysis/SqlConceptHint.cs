/*
 * Immutable positional record: a keyword with resource key, fallback description, icon and color.
 */
namespace MelraFen.Core.SqlAnalysis;

public sealed record SqlConceptHint(
    string Keyword,
    string ResourceKey,
    string FallbackDescription,
    string Icon,
    string ColorHex);

/*
 * Immutable record pairing a shortened error text with its line, character, truncation and masking
 * counts.
 */
namespace MelraFen.Abstractions.Diagnostics;

public sealed record ErrorDigest(
    string ShortText,
    int ShownLines,
    int TotalLines,
    int TotalChars,
    bool Truncated,
    int MaskedCount);

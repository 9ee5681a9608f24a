namespace MelraFen.Abstractions;

/// <summary>A sequence's own configuration.</summary>
/// <remarks>
/// <para><b>Why strings where min and max are numbers.</b> Oracle numbers are exact decimals
/// with up to 38 significant digits, which a .NET <see cref="long"/> cannot hold, so the
/// engine's printable values are kept as text.</para>
/// </remarks>
/// <param name="MinValue">The engine's own printable minimum.</param>
/// <param name="MaxValue">The engine's own printable maximum.</param>
/// <param name="IncrementBy">
/// The step — positive ascending, negative descending.
/// </param>
/// <param name="CacheSize">The engine's cache count; <c>null</c> when no value is known.</param>
/// <param name="Cycle">Whether the sequence wraps around after hitting a bound, or <c>null</c> when no value is known.</param>
/// <param name="Ordered">
/// Whether numbers are generated in strict order, or <c>null</c> when no value is known.
/// </param>
/// <param name="LastNumberOnDisk">
/// The sequence state on disk: the first number the next <i>cold</i> start will hand out
/// (a cache holds later numbers).
/// </param>
public sealed record SequenceInfo(
    string? MinValue,
    string? MaxValue,
    string? IncrementBy,
    long?   CacheSize,
    bool?   Cycle,
    bool?   Ordered,
    string? LastNumberOnDisk);

using MelraFen.Core.Diagnostics;

namespace MelraFen.Abstractions;

/// <summary>
/// A database failure after vendor-specific classification — the structural record of what
/// the provider extracted from the engine's own error object.
/// </summary>
/// <remarks>
/// <para>This carries the vendor's code and the raw message, nothing interpreted.</para>
/// </remarks>
/// <param name="Kind">The provider's structural classification.</param>
/// <param name="Code">The vendor's native error number; <c>null</c> when the exception carried none.</param>
/// <param name="VendorCode">
/// The vendor's native error code <i>as text</i> — ORA-NNNNN for Oracle, or the code for
/// engines whose codes aren't numeric.
/// </param>
/// <param name="RawMessage">
/// The database's original message.
/// </param>
/// <param name="Friendly">
/// The provider's default rendering of the message, or <c>null</c> when none was given.
/// </param>
/// <param name="Suggestion">
/// The engine's own resolution guidance, or <c>null</c> when none was given.
/// </param>
public sealed record DbError(
    DbFailureKind Kind,
    int? Code,
    string? VendorCode,
    string RawMessage,
    string? Friendly = null,
    string? Suggestion = null);

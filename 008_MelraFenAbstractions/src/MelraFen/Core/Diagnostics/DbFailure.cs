namespace MelraFen.Core.Diagnostics;

/// <summary>
/// A classified database failure: its kind, the vendor error number when there is one, the message
/// shown to the user, and the object it concerns.
/// </summary>
/// <param name="SourceErrorCode">The vendor's own code when <paramref name="ErrorCode"/> was translated.</param>
public sealed record DbFailure(
    DbFailureKind Kind,
    int? ErrorCode = null,
    string Message = "",
    string? ObjectName = null,
    int? SourceErrorCode = null);

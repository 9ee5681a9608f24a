namespace MelraFen.Core.Diagnostics;

/// <summary>
/// The category of a database failure.
/// </summary>
public enum DbFailureKind
{
    /// <summary>No failure category.</summary>
    None,

    /// <summary>
    /// None sits at zero, so a default means no failure, unlike Unknown.
    /// </summary>
    NotPermitted,
    NotSupported,
    SqlError,
    Unknown,
}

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

    /// <summary>The object does not exist, or the account cannot see that it does.</summary>
    MissingObject,

    /// <summary>The statement or a value in it is defective (syntax, invalid identifier, bad type).</summary>
    Defect,

    /// <summary>The answer could not be decided from what the database returned.</summary>
    Indeterminate,

    /// <summary>The request was refused before it reached the database (bad argument or precondition).</summary>
    InvalidRequest,

    Timeout,
    Canceled,
    Disconnected,

    /// <summary>A failure that may pass when tried again.</summary>
    Transient,

    /// <summary>A failure after which the session cannot go on.</summary>
    Fatal,

    /// <summary>A lock, deadlock or other contention with another session.</summary>
    ResourceConflict,
}

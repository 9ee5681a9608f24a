namespace MelraFen.Abstractions;

/// <summary>
/// The kind of a table constraint, derived from the provider's code on read.
/// </summary>
public enum TableConstraintKind
{
    /// <summary>
    /// A constraint kind this read does not distinguish.
    /// </summary>
    Unknown,

    /// <summary>A uniqueness constraint, <c>U</c>.</summary>
    Unique,

    /// <summary>A check constraint, <c>C</c>.</summary>
    Check,
}

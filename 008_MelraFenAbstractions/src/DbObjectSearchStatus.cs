namespace MelraFen.Abstractions;

/// <summary>
/// The outcome of probing one candidate type against the database — cheap, no source read.
/// </summary>
public enum DbObjectSearchStatus
{
    /// <summary>The probe found an object of that type.</summary>
    Matched,

    /// <summary>The probe ran cleanly and that type has no such object.</summary>
    NotFound,

    /// <summary>The type is not source-bearing (a table, a sequence…), so it could not be inspected.</summary>
    NoSourceAccess,
}

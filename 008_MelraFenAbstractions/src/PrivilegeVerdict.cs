namespace MelraFen.Abstractions;

/// <summary>
/// The result of judging a session's standing privileges against a statement.
/// </summary>
public enum PrivilegeVerdict
{
    /// <summary>
    /// The facts are incomplete, or the statement is not one the rule set
    /// covers.
    /// </summary>
    Unknown,

    /// <summary>A candidate privilege (or an equivalent) is held.</summary>
    Granted,

    /// <summary>
    /// None of the privileges for the statement's kind is held.
    /// </summary>
    Denied,
}

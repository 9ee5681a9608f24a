namespace MelraFen.Abstractions;

/// <summary>What happens to child rows when the parent row is deleted.</summary>
public enum FkDeleteRule
{
    /// <summary>The provider could not report the rule.</summary>
    Unknown,

    /// <summary>
    /// Unknown is zero, so an unset rule is never read as NoAction.
    /// </summary>
    NoAction,
    Cascade,
    SetNull,
    SetDefault,
    Restrict,
}

namespace MelraFen.Abstractions;

/// <summary>What happens to child rows when the parent key is updated.</summary>
public enum FkUpdateRule
{
    /// <summary>The provider could not report the rule.</summary>
    Unknown,

    /// <summary>
    /// Mirrors FkDeleteRule member for member, so same-named members share numeric values.
    /// </summary>
    NoAction,
    Cascade,
    SetNull,
    SetDefault,
    Restrict,
}

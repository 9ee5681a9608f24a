namespace MelraFen.Abstractions;

/// <summary>
/// Why inlining a view's body as an inline view is not possible.
/// </summary>
public enum InlineViewVeto
{
    /// <summary>Inlining is possible.</summary>
    None,

    /// <summary>
    /// The body names a sequence pseudocolumn (<c>NEXTVAL</c> / <c>CURRVAL</c>).
    /// </summary>
    SequencePseudoColumn,

    /// <summary>
    /// The body has a locking clause (<c>FOR UPDATE</c> and its dialects).
    /// </summary>
    LockingClause,

    /// <summary>
    /// A vendor-specific reason.
    /// </summary>
    VendorShape,
}

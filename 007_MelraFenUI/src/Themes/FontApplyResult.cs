/*
 * Immutable outcome of a font apply, built only through Ok, which carries adjustment notes and no
 * reason, or Failed, which carries a reason and no notes.
 */
using System.Collections.Generic;
using MelraFen.Core.Ui;

namespace MelraFen.UI.Themes;

public sealed class FontApplyResult
{
    public bool Succeeded { get; }
    public string? FailureReason { get; }
    public IReadOnlyList<FontAdjustment> Notes { get; }

    private FontApplyResult(
        bool succeeded,
        string? failureReason,
        IReadOnlyList<FontAdjustment> notes)
    {
        Succeeded = succeeded;
        FailureReason = failureReason;
        Notes = notes;
    }

    public static FontApplyResult Ok(IReadOnlyList<FontAdjustment> notes)
        => new(true, null, notes);

    /// <summary>
    /// Failure still gets an empty note list, so callers can iterate Notes without a null check.
    /// </summary>
    public static FontApplyResult Failed(string reason)
        => new(false, reason, System.Array.Empty<FontAdjustment>());
}

namespace MelraFen.Core.RelationalAlgebra;

/// <summary>
/// Wynik optymalizacji RA: postać minimalna + zastosowane reguły.
/// </summary>
public sealed class RaResult
{
    /// <summary>
    /// Lists and strings are stored exactly as passed, with no copying or null checks, so callers
    /// own them.
    /// </summary>
    public RaResult(
        RaStatus status,
        string statusKey,
        string? statusMessage,
        string? originalRa,
        string? minimalRa,
        string? minimalSql,
        IReadOnlyList<RaRuleInfo> appliedRules,
        IReadOnlyList<RaNote> notes,
        int originalNodeCount,
        int minimalNodeCount,
        RaStrength strength)
    {
        Status = status;
        StatusKey = statusKey;
        StatusMessage = statusMessage;
        OriginalRa = originalRa;
        MinimalRa = minimalRa;
        MinimalSql = minimalSql;
        AppliedRules = appliedRules;
        Notes = notes;
        OriginalNodeCount = originalNodeCount;
        MinimalNodeCount = minimalNodeCount;
        Strength = strength;
    }

    public RaStatus Status { get; }
    public string StatusKey { get; }
    public string? StatusMessage { get; }
    public string? OriginalRa { get; }
    public string? MinimalRa { get; }
    public string? MinimalSql { get; }
    public IReadOnlyList<RaRuleInfo> AppliedRules { get; }
    public IReadOnlyList<RaNote> Notes { get; }
    public int OriginalNodeCount { get; }
    public int MinimalNodeCount { get; }
    public RaStrength Strength { get; }

    /// <summary>
    /// Any status other than Minimized or AlreadyMinimal means there is no minimal form, and StatusMessage then
    /// serves as the hint to show.
    /// </summary>
    public bool HasMinimal => Status is RaStatus.Minimized or RaStatus.AlreadyMinimal; // minimal tożsamy z oryginałem

    /// <summary>Gdy status ≠ Ok, UI ma wyróżnić niepowodzenie — EmptyHint to <see cref="StatusMessage"/>.</summary>
    public string? EmptyHint => StatusMessage;
}

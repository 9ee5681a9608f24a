namespace MelraFen.Core.SqlAnalysis;

/// <summary>
/// What the all-at-once run does after a failed unit.
/// </summary>
/// <remarks>
/// The member names are the setting persisted in the user's configuration.
/// </remarks>
public enum MultiErrorPolicy
{
    /// <summary>
    /// Write statements consult, read statements continue.
    /// </summary>
    StopIfWriteInvolved = 1,

    /// <summary>
    /// Every failure consults, reads included.
    /// </summary>
    AlwaysStop = 2,

    /// <summary>
    /// Nothing consults.
    /// </summary>
    NeverStop = 3
}

/// <summary>
/// Reads the persisted policy back out.
/// </summary>
public static class MultiErrorPolicyResolver
{
    /// <summary>The default policy.</summary>
    public const MultiErrorPolicy Default = MultiErrorPolicy.StopIfWriteInvolved;

    /// <summary>
    /// Name → policy; <paramref name="known"/> is <c>true</c> only when the name is a defined member,
    /// otherwise <see cref="Default"/> is returned.
    /// </summary>
    public static MultiErrorPolicy Parse(string name, out bool known)
    {
        // TryParse also accepts numbers and comma lists. IsDefined rejects those that name no
        // member, but "2" still reads as AlwaysStop. A null or empty name is not known.
        known = Enum.TryParse<MultiErrorPolicy>(name, ignoreCase: true, out var policy)
            && Enum.IsDefined(typeof(MultiErrorPolicy), policy);

        // Members start at 1, so a default-valued field (0) is never a member.
        return known ? policy : Default;
    }
}

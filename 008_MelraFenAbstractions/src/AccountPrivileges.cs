namespace MelraFen.Abstractions;

/// <summary>
/// Entry points for <see cref="IAccountPrivileges"/> values — the recorded facts about one
/// account's system and object privileges.
/// </summary>
public static class AccountPrivileges
{
    /// <summary>
    /// The privilege facts when nothing about the current account's privileges is known.
    /// <see cref="IAccountPrivileges.IsComplete"/> is <see langword="false"/> and every
    /// <see cref="IAccountPrivileges.Judge"/> is
    /// <see cref="PrivilegeVerdict.Unknown"/> — the value blocks nothing and asserts nothing
    /// for any target.
    /// </summary>
    public static IAccountPrivileges Unknown { get; } = new NothingKnown();

    /// <summary>
    /// Closed instance behind <see cref="Unknown"/>.
    /// </summary>
    private sealed class NothingKnown : IAccountPrivileges
    {
        /// <summary>
        /// Always false, because nothing about this account's privileges has been recorded.
        /// </summary>
        public bool IsComplete { get => false; }

        public PrivilegeVerdict Judge(PrivilegeTarget target)
        {
            // A null target throws instead of getting Unknown, so the argument check still runs
            // when no privilege facts exist.
            ArgumentNullException.ThrowIfNull(target);
            // Every non-null target gets the same verdict, so this instance never blocks or grants
            // anything.
            return PrivilegeVerdict.Unknown;
        }
    }
}

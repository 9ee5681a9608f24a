namespace MelraFen.Abstractions;

/// <summary>
/// The session account's effective standing privileges, loaded once for
/// preflight, then judged by a synchronous function.
/// </summary>
public interface IAccountPrivileges
{
    /// <summary>
    /// False if the loaded privileges may be incomplete.
    /// </summary>
    bool IsComplete { get; }

    /// <summary>
    /// When IsComplete is false, missing facts should yield Unknown rather than Denied.
    /// </summary>
    PrivilegeVerdict Judge(PrivilegeTarget target);
}

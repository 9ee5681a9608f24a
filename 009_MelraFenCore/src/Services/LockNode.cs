/*
 * Immutable record pairing one blocker session with one waiter, object and wait seconds.
 */
namespace MelraFen.Core.Services;

public record LockNode(
    string BlockerSid,
    string BlockerUser,
    string BlockerStatus,
    string WaiterSid,
    string WaiterUser,
    string WaiterObject,
    int WaitSeconds);

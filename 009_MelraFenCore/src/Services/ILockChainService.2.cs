/*
 * Returns a list of LockNode values in one cancellable call that takes no session parameter.
 */
namespace MelraFen.Core.Services;

public interface ILockChainService
{
    Task<IReadOnlyList<LockNode>> GetLockChainsAsync(CancellationToken ct = default);
}

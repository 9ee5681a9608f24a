/*
 * Declares one query for lock chains, where each LockNode pairs a blocking session with one
 * waiting session.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Core.Services
{
    public record LockNode(string BlockerSid, string BlockerUser, string BlockerStatus, string WaiterSid, string WaiterUser, string WaiterObject, int WaitSeconds);

    public interface ILockChainService
    {
        Task<IReadOnlyList<LockNode>> GetLockChainsAsync(CancellationToken ct = default);
    }
}

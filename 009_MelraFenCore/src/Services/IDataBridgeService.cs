/*
 * Copies a source owner and table to a target owner and table through one session under
 * BridgeOptions. It can optionally report progress as (rows, phase) pairs.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IDataBridgeService
{
    Task<BridgeResult> CopyTableAsync(
        string sourceOwner,
        string sourceTable,
        string targetOwner,
        string targetTable,
        IOracleSession session,
        BridgeOptions options,
        IProgress<(long rows, string phase)>? progress = null,
        CancellationToken ct = default);
}

/*
 * Lists a table's PartitionInfo and adds one RangePartitionDef to an existing table through a
 * session. It also generates partition DDL synchronously from a PartitionSpec, with no session.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IPartitionWizardService
{
    Task<IReadOnlyList<PartitionInfo>> GetPartitionsAsync(string owner, string tableName,
        IOracleSession session, CancellationToken ct = default);
    string GeneratePartitionDdl(PartitionSpec spec);
    Task AddPartitionAsync(string owner, string tableName, RangePartitionDef newPartition,
        IOracleSession session, CancellationToken ct = default);
}

/*
 * Compares a source and a target table matched on key columns and returns a DataDiffResult. The
 * second overload also takes a WHERE clause string to narrow the compared rows.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IDataDiffService
{
    Task<DataDiffResult> CompareAsync(string sourceTable, string targetTable,
        IReadOnlyList<string> keyColumns, IOracleSession session, CancellationToken ct = default);

    Task<DataDiffResult> CompareWithFilterAsync(string sourceTable, string targetTable,
        IReadOnlyList<string> keyColumns, string whereClause, IOracleSession session, CancellationToken ct = default);
}

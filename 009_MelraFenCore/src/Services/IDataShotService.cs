/*
 * Exports data for SQL text to a file path in an ExportFormat. The table name and (done, msg)
 * progress are optional.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IDataShotService
{
    Task ExportAsync(string sql, ExportFormat format, string filePath, IOracleSession session, string? tableName = null, IProgress<(int done, string msg)>? progress = null, CancellationToken ct = default);
}

/*
 * Records AuditEntry items, returns recent ones (200 by default), clears them, and exports them to
 * a CSV file path.
 */
namespace MelraFen.Core.Services;

public interface IAuditTrailService
{
    void Record(AuditEntry entry);
    IReadOnlyList<AuditEntry> GetRecent(int count = 200);
    void Clear();
    Task ExportToCsvAsync(string filePath, CancellationToken ct = default);
}

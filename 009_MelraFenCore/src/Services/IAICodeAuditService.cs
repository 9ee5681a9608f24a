/*
 * Declares one cancellable asynchronous call that turns SQL text into an AuditResult.
 */
namespace MelraFen.Core.Services;

public interface IAICodeAuditService
{
    Task<AuditResult> AuditAsync(string sql, CancellationToken ct = default);
}

/*
 * Runs an ObjectUsageSearchRequest over an IDbSession rather than an IOracleSession. It offers
 * optional progress reports and returns a summary result.
 */
using MelraFen.Abstractions;

namespace MelraFen.Core.Services;

public interface IObjectUsageSearchService
{
    Task<ObjectUsageSearchSummary> SearchAsync(
        IDbSession session,
        ObjectUsageSearchRequest request,
        IProgress<ObjectUsageSearchProgress>? progress = null,
        CancellationToken ct = default);
}

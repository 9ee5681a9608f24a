/*
 * Scans one owner through a session, sampling up to 100 rows by default, with optional (done,
 * total, msg) progress.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface ISensitiveShieldService
{
    Task<ScanResult> ScanAsync(string owner, IOracleSession session, int maxSampleRows = 100, IProgress<(int done, int total, string msg)>? progress = null, CancellationToken ct = default);
}

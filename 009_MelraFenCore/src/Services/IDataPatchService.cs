/*
 * Turns a DataDiffResult into a PatchScript for a target table without needing a session. The
 * script is then applied through a session, which returns a success flag, an applied count and an
 * error list.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IDataPatchService
{
    PatchScript GeneratePatch(DataDiffResult diff, string targetTable);
    Task<(bool success, int applied, IReadOnlyList<string> errors)> ApplyPatchAsync(
        PatchScript patch, IOracleSession session, CancellationToken ct = default);
}

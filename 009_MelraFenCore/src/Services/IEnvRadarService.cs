/*
 * Takes an EnvSnapshot for one labelled session, or a list of snapshots for several label and
 * session pairs in one call.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IEnvRadarService
{
    Task<EnvSnapshot> GetSnapshotAsync(string label, IOracleSession session, CancellationToken ct = default);

    Task<IReadOnlyList<EnvSnapshot>> GetAllSnapshotsAsync(
        IReadOnlyList<(string Label, IOracleSession Session)> envs,
        CancellationToken ct = default);
}

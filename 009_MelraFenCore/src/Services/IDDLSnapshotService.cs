/*
 * Takes labelled DDL snapshots of one owner through a session. Listing, deleting and comparing
 * snapshots then work by string id alone, with no session parameter.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IDDLSnapshotService
{
    Task<DdlSnapshot> TakeSnapshotAsync(string owner, string label, IOracleSession session,
        CancellationToken ct = default);
    Task<IReadOnlyList<DdlSnapshot>> ListSnapshotsAsync(CancellationToken ct = default);
    Task DeleteSnapshotAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// Compares two stored snapshots named by their string ids and yields a list of DdlChange
    /// items.
    /// </summary>
    Task<IReadOnlyList<DdlChange>> CompareAsync(string snapId1, string snapId2, CancellationToken ct = default);
}

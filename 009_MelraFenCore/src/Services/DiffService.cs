/*
 * Immutable records hold labelled, timestamped snapshots of objects' DDL and describe one object's
 * change by its DDL before and after.
 */
namespace MelraFen.Core.Services;

#region Records

public record SnapshotObject(string Owner, string Name, string Type, string Ddl);

public record DdlSnapshot(string Id, string Label, DateTime TakenAt, IReadOnlyList<SnapshotObject> Objects);

public record DdlChange(string Name, string Type, DdlChangeKind Kind, string? Before, string? After);

#endregion

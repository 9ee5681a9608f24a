/*
 * Tablespace name with nullable byte counts; LobBytes and SpaceAllocated default to null.
 */
namespace MelraFen.Core.Report;

public sealed record StorageSpec(
    string Tablespace,
    long? Bytes,
    long? LobBytes = null,
    bool? SpaceAllocated = null);

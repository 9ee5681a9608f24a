/*
 * Immutable labelled record of connection state, version, session and lock counts, and largest
 * tablespace percentage.
 */
namespace MelraFen.Core.Services;

public record EnvSnapshot(
    string Label,
    bool IsConnected,
    string OracleVersion,
    int ActiveSessions,
    int LockWaits,
    double MaxTablespacePct,
    string MaxTablespaceName,
    DateTime SnapshotAt);

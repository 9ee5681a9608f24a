/*
 * Immutable record of sessions, lock waits, and the top tablespace percentage with its name.
 */
namespace MelraFen.Core.Services;

public record KpiSnapshot(
    int ActiveSessions,
    int LockWaits,
    double MaxTablespacePct,
    string MaxTablespaceName);

using System;

namespace MelraFen.Abstractions;

/// <summary>
/// Features that an implementation of <see cref="IDbProvider"/> may or may not provide.
/// </summary>
/// <remarks>
/// Expressed as a bit flag so the caller can choose / reject an operation with a
/// single <see cref="IProviderCapabilities.Supports(DbFeature)"/> check.
/// </remarks>
[Flags]
public enum DbFeature
{
    /// <summary>
    /// No bits set; also the value of an uninitialised field.
    /// </summary>
    None = 0,
    /// <summary>
    /// Each feature owns one distinct bit so features can be OR-combined; a reused shift would make
    /// two features indistinguishable.
    /// </summary>
    ExecutionPlan = 1 << 0,
    ServerOutput = 1 << 1,
    DdlExtraction = 1 << 2,
    Packages = 1 << 3,
    Synonyms = 1 << 4,
    DbLinks = 1 << 5,
    SessionKill = 1 << 6,
    WaitEventStats = 1 << 7,
    Awr = 1 << 8,
    PlsqlDebug = 1 << 9,
    StatsGather = 1 << 10,
    Partitioning = 1 << 11,
    Scheduler = 1 << 12,
    CompileErrors = 1 << 13,
}

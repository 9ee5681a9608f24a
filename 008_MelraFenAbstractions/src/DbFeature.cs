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
public enum DbFeature : long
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
    IndexDdl = 1L << 14,
    IndexStorageLocation = 1L << 15,
    PartitionScript = 1L << 16,
    Sequences = 1L << 17,
    ForeignDataWrapper = 1L << 18,
    TypeAlter = 1L << 19,
    DdlAudit = 1L << 20,
    Role = 1L << 21,
    Rule = 1L << 22,
    ConnectionStringBuilder = 1L << 23,
    ScriptBuilder = 1L << 24,
    BulkMutationGenerator = 1L << 25,
    SortOrderScriptBuilder = 1L << 26,
    ClobHandling = 1L << 27,
    KeyedRecordAccessExecutor = 1L << 28,
    KeyedRecordAccessChangeSetExecutor = 1L << 29,
    BulkMutationExecutor = 1L << 30,
    KeyedMutationGenerator = 1L << 31,
    DataTypeReader = 1L << 32,
    ScalarQueryExecutor = 1L << 33,
    SequenceValueExecutor = 1L << 34,
    SqlStatementCompiler = 1L << 35,
    ScriptDiagnostics = 1L << 36,
}

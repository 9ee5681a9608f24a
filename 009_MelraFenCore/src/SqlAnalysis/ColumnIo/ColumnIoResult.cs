namespace MelraFen.Core.SqlAnalysis.ColumnIo;

/// <summary>
/// Analyzer output: parallel lists of accesses, unknowns, and table touches. Lets the caller route reads/writes
/// into the right column without string-parsing member ids.
/// <para>
/// Post-parse summary fields (<see cref="SqlStatementsSeen"/>, <see cref="SqlStatementsParsed"/>,
/// <see cref="DictionaryFailure"/>) let the caller tell apart cases the lists alone make
/// indistinguishable: an empty answer where the source program had nothing analyzable (lacks SQL),
/// an empty answer where everything failed, and an empty answer where the dictionary wasn't available.
/// </para></summary>
public sealed class ColumnIoResult
{
    /// <summary>
    /// The lists default to empty arrays, so IsSilentlyEmpty can read Count without null checks.
    /// </summary>
    public IReadOnlyList<ColumnAccess> Accesses { get; init; } = Array.Empty<ColumnAccess>();
    public IReadOnlyList<ColumnIoUnknown> Unknowns { get; init; } = Array.Empty<ColumnIoUnknown>();
    public IReadOnlyList<ColumnIoTableTouch> Tables { get; init; } = Array.Empty<ColumnIoTableTouch>();
    /// <summary>How many SQL statements were handed to the analyzer. <c>0</c> means the analyzer never ran (empty program, placeholder-only input, member without SQL).</summary>
    public int SqlStatementsSeen { get; init; }
    /// <summary>How many of <see cref="SqlStatementsSeen"/> were successfully decomposed into block-level refs.</summary>
    public int SqlStatementsParsed { get; init; }
    /// <summary>Non-empty iff the column dictionary could not be loaded. Callers should surface this so the report does not silently drop columns.</summary>
    public string? DictionaryFailure { get; init; }

    /// <summary>True when the analyzer touched SQL but produced no accesses, no unknowns and no table touches.</summary>
    public bool IsSilentlyEmpty => (SqlStatementsSeen > 0) && (Accesses.Count == 0) && (Unknowns.Count == 0) && (Tables.Count == 0);

    /// <summary>
    /// This is a single shared instance: all lists are empty, both counts are 0 and
    /// DictionaryFailure is null.
    /// </summary>
    public static ColumnIoResult Empty { get; } = new ColumnIoResult();
}

/*
 * Records for comparing two tables: each row keeps its kind with column-to-value maps for source
 * and target.
 */
namespace MelraFen.Core.Services;

public record DiffRow(DiffRowKind Kind, Dictionary<string, string> SourceValues, Dictionary<string, string> TargetValues);

public record DataDiffResult(
    string SourceTable, string TargetTable,
    IReadOnlyList<string> KeyColumns,
    IReadOnlyList<DiffRow> Rows,
    int AddedCount, int DeletedCount, int ModifiedCount);

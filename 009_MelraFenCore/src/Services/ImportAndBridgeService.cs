/*
 * Records for import and copy work: a sample-row preview with source columns, inserted and skipped
 * counts with errors, copy options, and copied rows with elapsed time.
 */
using System.Data;

namespace MelraFen.Core.Services;

public record ImportPreview(DataTable SampleRows, IReadOnlyList<string> SourceColumns);

public record ImportResult(bool IsSuccess, int InsertedRows, int SkippedRows, IReadOnlyList<string> Errors);

public record BridgeOptions(bool Truncate, int BatchSize, string? WhereClause);

public record BridgeResult(long RowsCopied, TimeSpan Elapsed, string? Error);

#nullable enable
using System.Collections.Generic;

namespace MelraFen.Abstractions;

/// <summary>
/// Information about a single column of an index.
/// </summary>
/// <param name="ColumnName">The table column name.</param>
/// <param name="Position">The 1-based position within the index.</param>
/// <param name="Descending">Whether the column is sorted descending; <see langword="null"/> when unknown.</param>
public sealed record IndexColumnInfo(string ColumnName, int Position, bool? Descending);

/// <summary>
/// Information about an index and its columns.
/// </summary>
/// <param name="IndexName">The index name.</param>
/// <param name="TableName">The indexed table name.</param>
/// <param name="IndexType">The index type (e.g. <c>NORMAL</c>, <c>BITMAP</c>, <c>FUNCTION-BASED NORMAL</c>).</param>
/// <param name="IsUnique">Whether the index enforces uniqueness; <see langword="null"/> when unknown.</param>
/// <param name="Status">The index status (e.g. <c>VALID</c>, <c>UNUSABLE</c>).</param>
/// <param name="Columns">The ordered list of indexed columns.</param>
public sealed record IndexInfo(
    string IndexName,
    string TableName,
    string? IndexType,
    bool? IsUnique,
    string? Status,
    IReadOnlyList<IndexColumnInfo> Columns);

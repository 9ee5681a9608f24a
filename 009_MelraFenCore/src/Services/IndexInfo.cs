namespace MelraFen.Core.Services;

using System.Collections.Generic;

/// <summary>
/// Record representing Oracle index metadata with usage statistics.
/// </summary>
public record IndexInfo(
    string Owner,
    string IndexName,
    string TableName,
    string IndexType,
    string Status,
    string Uniqueness,
    IReadOnlyList<string> Columns,
    long? SizeMb,
    bool IsUnused)
{
    /// <summary>
    /// Gets the formatted column list as a comma-separated string.
    /// </summary>
    public string ColumnsText => string.Join(", ", Columns);
}

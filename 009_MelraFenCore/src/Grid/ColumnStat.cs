namespace MelraFen.Core.Grid;

/// <summary>
/// Per-column statistics model for the result grid, produced by <see cref="ColumnStatistics.Compute"/>.
/// </summary>
public class ColumnStat
{
    public string ColumnName { get; set; } = "";

    /// <summary>
    /// CLR short type name, e.g. "Int32".
    /// </summary>
    public string DataType { get; set; } = "";

    /// <summary>
    /// All rows, nulls included.
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>Number of rows whose value is null or DBNull.</summary>
    public int NullCount { get; set; }

    /// <summary>
    /// Distinct non-null values by ordinal text comparison.
    /// </summary>
    public int DistinctCount { get; set; }

    /// <summary>String display of Min.</summary>
    public string Min { get; set; } = "";

    /// <summary>String display of Max.</summary>
    public string Max { get; set; } = "";

    /// <summary>String display of Avg.</summary>
    public string Avg { get; set; } = "";
}

namespace MelraFen.Core.Report;

/// <summary>索引中的单个列。</summary>
/// <param name="ColumnName">列名。</param>
/// <param name="Position">在索引中的位置。</param>
/// <param name="Descending">是否降序；未知时为 null。</param>
public sealed record IndexColumnSpec(
    string ColumnName,
    int Position,
    bool? Descending);

using System.Collections.Generic;

namespace MelraFen.Core.Report;

/// <summary>表上单个索引的规格视图。</summary>
/// <param name="IndexName">索引名。</param>
/// <param name="IndexType">索引类型。</param>
/// <param name="IsUnique">是否唯一索引。</param>
/// <param name="Columns">索引列，按位置排列。</param>
/// <param name="Status">索引状态。</param>
public sealed record IndexSpec(
    string IndexName,
    string IndexType,
    bool IsUnique,
    IReadOnlyList<IndexColumnSpec> Columns,
    string Status);

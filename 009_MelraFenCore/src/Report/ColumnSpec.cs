using MelraFen.Abstractions;

namespace MelraFen.Core.Report;

/// <summary>表列的规格视图。</summary>
/// <param name="Info">列的数据库元数据。</param>
/// <param name="Comment">列注释。</param>
/// <param name="IsPrimaryKey">是否为主键列。</param>
/// <param name="PrimaryKeyPosition">在主键中的位置；非主键列为 null。</param>
/// <param name="IsForeignKey">是否参与外键。</param>
public sealed record ColumnSpec(
    DbColumnInfo Info,
    string Comment,
    bool IsPrimaryKey,
    int? PrimaryKeyPosition,
    bool IsForeignKey);

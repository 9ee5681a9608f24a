namespace MelraFen.Core.Services;

/// <summary>
/// 分區表的設定,包含:
///   • 表的 owner/schema 與 table 名稱
///   • 分區類型
///   • Partition Key Column 欄位
///   • 分區區間定義清單
///   • INTERVAL 分區的週期表示式(可空)
/// </summary>
/// <param name="Owner">表的 owner/schema。</param>
/// <param name="TableName">分區表的實際 table 名稱(不含 schema)。</param>
/// <param name="Type">分區類型。</param>
/// <param name="ColumnName">Partition Key Column 欄位名稱。</param>
/// <param name="Partitions">分區區間定義清單。</param>
/// <param name="IntervalExpr">INTERVAL 分區的週期表示式,未指定時為 <c>null</c>。</param>
public record PartitionSpec(
    string Owner,
    string TableName,
    PartitionType Type,
    string ColumnName,
    IReadOnlyList<RangePartitionDef> Partitions,
    string? IntervalExpr = null);

/*
 * Plain data holders for Oracle catalog information: a record of status and timestamps as text, an
 * object's owner, name, type and status, and one column's type details and comment.
 */
namespace MelraFen.Core.Models;

/// <summary>선택하지 않아도 단순 목록 행에서 함께 오는 개체 정보.</summary>
public sealed record ObjectSummary(string Status, string Created, string LastDdl);

public class OracleObject
{
    public string Owner { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public OracleObjectType Type { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime? LastModified { get; set; }
}

public class ColumnInfo
{
    public string ColumnName { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public int? DataLength { get; set; }
    public int? DataPrecision { get; set; }
    public int? DataScale { get; set; }
    public bool Nullable { get; set; }
    /// <summary>
    /// Null means the column has no default, unlike Comment, which is empty rather than null.
    /// </summary>
    public string? DefaultValue { get; set; }
    public string Comment { get; set; } = string.Empty;
    public int ColumnId { get; set; }
}

namespace MelraFen.Core.SqlAnalysis.ColumnIo;

/// <summary>
/// Procedure/Package의 컬럼 접근 기록 1건. 같은 대상도 방향·문맥·줄이 다르면 별도 기록.
/// </summary>
public sealed record ColumnAccess(
    string? Owner,
    string? Table,
    string? Column,
    ColumnIoDirection Direction,
    ColumnIoRole Role,
    ColumnIoConfidence Confidence,
    ColumnIoSource Source,
    int Line,
    string? Member,
    bool IsDynamic,
    bool IsBulk,
    string? Expression)
{
    /// <summary>Owner.Table 형태의 수식 이름이다(없으면 Table).</summary>
    public string? QualifiedTable => string.IsNullOrEmpty(Owner) ? Table : Owner + "." + Table;
}

namespace MelraFen.Core.Models;

/// <summary>컬럼 매핑 정보</summary>
public record ColumnMapping(
    string SourceColumn,
    string TargetColumn,
    bool IsIncluded = true,
    string? DefaultValue = null);

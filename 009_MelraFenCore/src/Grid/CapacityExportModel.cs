using System.Collections.Generic;

namespace MelraFen.Core.Grid;

/// <summary>증설 판단 시트의 조건 메타라인. Label/Value 모두 UI 표시 문자열이에요.</summary>
public record CapacityExportMeta(string Label, string Value);

/// <summary>
/// 증설 판단 시트의 기간별 행 — 표시용 문자열이 아니라 계산값입니다.
/// </summary>
/// <param name="AnnualGrowthRate">연간 증가율.</param>
public record CapacityRawRow(string Period, int Days, double AnnualGrowthRate, long ProjectedBytes, long ProjectedRows);

/// <summary>
/// Capacity 시트 입력 계약 — 표시 문자열과 계산값을 함께 담아요.
/// </summary>
public record CapacityExportModel(
    string Title,
    string Subject,
    IReadOnlyList<CapacityExportMeta> Meta,
    IReadOnlyList<string> ColumnHeaders,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<CapacityRawRow> RawRows,
    string MetaLabelHeader,
    string MetaValueHeader,
    string? RawNote,
    IReadOnlyList<string>? RawColumnHeaders);

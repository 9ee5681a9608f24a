using System.Collections.Generic;
using System.Data;

namespace MelraFen.Core.Grid;

/// <summary>
/// 결과 그리드 전치의 <b>결과</b>.
/// 전치된 표(<see cref="Table"/>)와 원본 컬럼 이름·원본 행·값 열 이름,
/// 그리고 페이지 정보(전체 행 수, 시작 위치, 포함 행 수, 잘림 여부)를 담는다.
/// </summary>
public sealed record TransposeResult(
    DataTable Table,
    IReadOnlyList<string> SourceColumnNames,
    IReadOnlyList<DataRow> SourceRows,
    IReadOnlyList<string> ValueColumnNames,
    int SourceRowTotal,
    int PageOffset,
    int IncludedRowCount,
    bool Truncated)
{
    /// <summary>이번 표시 행 이후 남은 원본 행 수(비음수).</summary>
    public int RemainingAfterPage =>
        System.Math.Max(0, SourceRowTotal - PageOffset - IncludedRowCount);
}

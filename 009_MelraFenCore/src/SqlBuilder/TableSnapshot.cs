namespace MelraFen.Core.SqlBuilder;

/// <summary>
/// 사본 뜰 때 서버에서 읽어 온 테이블의 현재 상태. <see cref="TableDiff"/> 가 희망 상태와 견줄 기준이다.
/// </summary>
/// <param name="Owner">스키마. <c>null</c> 이면 세션 자신의 스키마(USER).</param>
/// <param name="TableName">테이블 이름(서버 표기).</param>
/// <param name="Columns">컬럼 목록(COLUMN_ID 순서).</param>
/// <param name="Constraints">제약 목록 — PK 가 있으면 맨 앞, 그 뒤로 U/R/C.</param>
/// <param name="Indexes">이 테이블의 인덱스.</param>
/// <param name="ChildFks">이 테이블의 PK 를 참조하는 자식 외래키.</param>
/// <param name="TableComment">테이블 코멘트(없으면 <c>null</c>).</param>
public sealed record TableSnapshot(
    string? Owner,
    string TableName,
    IReadOnlyList<SnapshotColumn> Columns,
    IReadOnlyList<SnapshotConstraint> Constraints,
    IReadOnlyList<SnapshotIndex> Indexes,
    IReadOnlyList<ChildForeignKey> ChildFks,
    string? TableComment)
{
    /// <summary>기본키 제약(종류 "P"). 없으면 <c>null</c>.</summary>
    public SnapshotConstraint? PrimaryKey =>
        Constraints.FirstOrDefault(static c => string.Equals(c.Type, "P", StringComparison.Ordinal));

    /// <summary>
    /// 이 화면이 다루지 못하는 열(가상 열, ID 열, 숨김 열)마다 한 줄씩 든 사유.
    /// 서버가 가진 정의를 열 목록만으로 되살릴 수 없어, 하나라도 있으면 차이 판정이 거부된다.
    /// </summary>
    public IReadOnlyList<string> UnsupportedColumnReasons =>
        Columns.Select(static c => UnsupportedReason(c))
               .Where(static r => r != null)
               .Select(static r => r!)
               .ToList();

    /// <summary>다루지 못하는 열이 하나라도 있나.</summary>
    public bool HasUnsupportedColumns => Columns.Any(static c => UnsupportedReason(c) != null);

    /// <summary>이름으로 열을 찾는다(대소문자 무시). 없으면 <c>null</c>.</summary>
    public SnapshotColumn? FindColumn(string name) =>
        Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    private static string? UnsupportedReason(SnapshotColumn c) =>
        c.IsVirtual  ? $"컬럼 「{c.Name}」은 가상 컬럼이라 이 화면에서 고칠 수 없습니다."
        : c.IsIdentity ? $"컬럼 「{c.Name}」은 ID(IDENTITY) 컬럼이라 이 화면에서 고칠 수 없습니다."
        : c.IsHidden   ? $"컬럼 「{c.Name}」은 숨김 컬럼이라 이 화면에서 고칠 수 없습니다."
        : null;
}

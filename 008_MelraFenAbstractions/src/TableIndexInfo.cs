using System.Collections.Generic;

namespace MelraFen.Abstractions;

/// <summary>인덱스 한 개의 사실이다 — 이름, 유일성 여부, 구조, 그리고 컬럼 목록이다.</summary>
public sealed record TableIndexInfo(
    string Owner,
    string Name,
    string IndexType,
    bool IsUnique,
    IReadOnlyList<TableIndexColumn> Columns,
    string? ConstraintName);

/// <summary>인덱스 안 컬럼 하나의 사실이다. 함수 기반 인덱스는 <see cref="Expression"/>을 가진다.</summary>
public sealed record TableIndexColumn(int Position, string ColumnName, string? Expression, bool Descending);

using System.Collections.Generic;

namespace MelraFen.Abstractions;

/// <summary>테이블에 걸린 제약 한 줄. Columns 는 제약 안에서의 순서(복합키면 여럿)다.</summary>
public sealed record TableConstraintInfo(
    string Name,
    TableConstraintKind Kind,
    IReadOnlyList<string> Columns,
    string? Condition,
    string? Status);

/// <summary>테이블 파티션 한 줄.</summary>
public sealed record TablePartitionInfo(
    string Name,
    int? Position,
    string? HighValue,
    string? Method,
    string? KeyColumns,
    bool? SegmentCreated);

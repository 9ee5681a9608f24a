using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Abstractions;

/// <summary>
/// 테이블의 상세 구조를 읽는 조회기의 계약이다. "이 객체가 어디서 쓰이나"를 묻는
/// <see cref="IObjectUsageReader"/>와는 별개로 둔 것은, "이 객체가 무엇으로 만들어졌나"라는
/// 질문의 범위가 스키마의 DDL 하나로 닫혀 있고 검색어에 손대지 않기 때문이다.
/// </summary>
public interface ITableDetailReader
{
    /// <summary>테이블 주석이다.</summary>
    Task<QueryOutcome<IReadOnlyList<string>>> GetTableCommentAsync(ObjectName table, CancellationToken ct = default);

    /// <summary>유일성 제약과 체크 제약이다. 기본키는 묶음 요약이 따로 보여 주므로 여기서 중복해서 싣지 않는다.</summary>
    Task<QueryOutcome<IReadOnlyList<TableConstraintInfo>>> GetUniqueAndCheckConstraintsAsync(ObjectName table, CancellationToken ct = default);

    /// <summary>파티션 목록이다. 비파티션 테이블은 빈 목록이다.</summary>
    Task<QueryOutcome<IReadOnlyList<TablePartitionInfo>>> GetPartitionsAsync(ObjectName table, CancellationToken ct = default);

    /// <summary>저장소 매개변수다.</summary>
    Task<QueryOutcome<TableStorageInfo>> GetStorageAsync(ObjectName table, CancellationToken ct = default);

    /// <summary>마지막 통계 기준의 추정값이다. 통계가 없던 객체는 모든 항목이 비어 온다.</summary>
    Task<QueryOutcome<TableStatisticsInfo>> GetStatisticsAsync(ObjectName table, CancellationToken ct = default);

    /// <summary>컬럼의 글자 길이·기본값 따위 부가 사실이다. 미구현 조회기는 "미확인"으로 돌려준다.</summary>
    Task<QueryOutcome<IReadOnlyList<TableColumnFact>>> GetColumnFactsAsync(ObjectName table, CancellationToken ct = default)
        => Task.FromResult(QueryOutcome<IReadOnlyList<TableColumnFact>>.Unknown(NotBuiltReason("컬럼 부가 사실(글자 길이·기본값)")));

    /// <summary>인덱스다.</summary>
    Task<QueryOutcome<IReadOnlyList<TableIndexInfo>>> GetIndexesAsync(ObjectName table, CancellationToken ct = default)
        => Task.FromResult(QueryOutcome<IReadOnlyList<TableIndexInfo>>.Unknown(NotBuiltReason("인덱스")));

    /// <summary>
    /// Shared by the default bodies above, so a reader that does not override them returns Unknown
    /// with this text rather than an empty list. An empty list would claim the table has no indexes
    /// or column facts; this message says they were not read. Being private, it is reachable only
    /// from this interface's own members.
    /// </summary>
    private static string NotBuiltReason(string what)
        => $"이 조회기는 {what} 읽기를 만들지 않았습니다. 없는 것이 아니라 읽지 않은 것입니다.";
}

namespace MelraFen.Abstractions;

/// <summary>테이블의 테이블스페이스와 저장 크기.</summary>
public sealed record TableStorageInfo(
    string Tablespace,
    TableSpaceAllocation Allocation,
    long? TableBytes,
    long? LobBytes);

/// <summary>테이블 통계. 수집한 적이 없으면 값이 비어 있다.</summary>
public sealed record TableStatisticsInfo(long? NumRows, System.DateTime? LastAnalyzed);

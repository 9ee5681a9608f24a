namespace MelraFen.Core.Services;

/// <summary>
/// 테이블 통계 현황 (DBMS_STATS). The figures are null while no statistics have been gathered;
/// IsLocked tells whether the statistics are locked against gathering.
/// </summary>
public record TableStatInfo(
    string TableName,
    long? NumRows,
    long? Blocks,
    long? AvgRowLen,
    DateTime? LastAnalyzed,
    bool IsLocked);

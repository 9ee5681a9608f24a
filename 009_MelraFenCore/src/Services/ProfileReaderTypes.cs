namespace MelraFen.Core.Services;

/// <summary>단일 라인의 프로파일 정보.</summary>
public record ProfileLine(
    int  LineNo,
    long TotalOccur,
    long TotalTimeMicros,
    long MinTimeMicros,
    long MaxTimeMicros);

/// <summary>단일 PL/SQL 유닛(프로시저/함수)의 프로파일 정보.</summary>
public record ProfileUnit(
    string                 UnitName,
    string                 UnitType,
    IReadOnlyList<ProfileLine> Lines);

/// <summary>PLSQL_PROFILER_RUNS 1건에 대응하는 프로파일 실행 단위.</summary>
public record ProfileRun(
    long                     RunId,
    DateTime                 StartedAt,
    IReadOnlyList<ProfileUnit> Units);

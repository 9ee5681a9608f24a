namespace MelraFen.Abstractions;

/// <summary>
/// 객체 사용처 찾기 전수 스캔의 최종 결과.
/// </summary>
/// <param name="Hits">사용처가 확인된 객체 묶음 목록.</param>
/// <param name="SchemasScanned">훑은 스키마 수.</param>
/// <param name="SchemasSkipped">건너뛴 스키마 수.</param>
/// <param name="ObjectsScanned">훑은 객체 수.</param>
/// <param name="ObjectsSkippedNoAccess">볼 수 없어서 건너뛴 객체 수.</param>
public sealed record ObjectUsageSearchSummary(
    IReadOnlyList<ObjectUsageHit> Hits,
    int SchemasScanned,
    int SchemasSkipped,
    int ObjectsScanned,
    int ObjectsSkippedNoAccess);

namespace MelraFen.Abstractions;

/// <summary>
/// 객체 사용처 찾기에서 '참조 객체' 묶음 하나.
/// 화면(FE)은 이 순수 모델만 보고 출력합니다.
/// </summary>
/// <param name="Object">사용처가 있는 객체의 이름.</param>
/// <param name="Type">객체 종류.</param>
/// <param name="Status">이 객체를 어떻게 훑었는지.</param>
/// <param name="Matches">일치 줄 목록.</param>
/// <param name="SkipReason">왜 훑지 않았는지. 훑었으면 <b>null</b>.</param>
/// <param name="ExecutedByJobs">이 객체를 실행하는 작업 목록. 없으면 <b>null</b>.</param>
public sealed record ObjectUsageHit(
    ObjectName Object,
    DbObjectType Type,
    DbObjectSearchStatus Status,
    IReadOnlyList<UsageLineMatch> Matches,
    string? SkipReason = null,
    IReadOnlyList<string>? ExecutedByJobs = null);

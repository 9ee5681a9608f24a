namespace MelraFen.Core.Connection;

/// <summary>
/// 실행 결과의 메타 정보 (걸린 시간, 영향 행 수, 결과 종류, 완료 시각).
/// </summary>
public sealed record ExecutionMeta(
    long ElapsedMs,
    int? AffectedRows,
    ExecutionResultKind ResultKind,
    DateTimeOffset CompletedAt);

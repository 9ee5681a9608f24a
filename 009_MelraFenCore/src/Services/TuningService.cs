namespace MelraFen.Core.Services;

/// <summary>실행 계획 스냅샷</summary>
public record ExecutionPlanSnapshot(
    string SqlId,
    DateTime SnapshotTime,
    IReadOnlyList<PlanStep> Steps,
    long? ElapsedMs);

/// <summary>두 실행 계획 차이 비교 결과</summary>
public record PlanDiffResult(
    string SqlId,
    ExecutionPlanSnapshot Plan1,
    ExecutionPlanSnapshot Plan2,
    bool HasChanges,
    IReadOnlyList<string> ChangeSummary);

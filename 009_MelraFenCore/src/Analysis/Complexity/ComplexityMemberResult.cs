namespace MelraFen.Core.Analysis.Complexity
{
    /// <summary>
    /// View 분석 계측 결과.
    /// </summary>
    public sealed record ViewMetrics(int RelationRefs, int SubqueryDepth, int PredicateCount, int SetOpCount, int? ViewDepth, bool HasAggregation, bool UnderMeasured);
    /// <summary>
    /// 판정 결과 (Grade, Band/Sub/우세 지표 + 사유 키/폴백).
    /// </summary>
    public sealed record GradeOutcome(int Grade, int Band, int Sub, string DominantIndicator, string ReasonKey, string ReasonFallback);
    /// <summary>
    /// 패키지 멤버 1건의 계측+판정 결과.
    /// </summary>
    public sealed record ComplexityMemberResult(
        string MemberName, string MemberKind, int StartLine,
        PlSqlMetrics Metrics, GradeOutcome Outcome,
        string? UndeterminedReasonKey, string? UndeterminedReasonFallback,
        int? LexicalCcEstimate);
}

namespace MelraFen.Core.Analysis.Complexity;

/// <summary>복잡도 판정 종류. GradedLowerBound는 일부 지표를 확인하지 못해 하한으로만 매긴 등급이다.</summary>
public enum ComplexityVerdictKind
{
    /// <summary>
    /// Graded means every metric was confirmed. GradedLowerBound means some input was missing, so
    /// the true grade may be higher.
    /// </summary>
    Graded,
    GradedLowerBound,
    Undetermined,
    NotAnalyzable,
}

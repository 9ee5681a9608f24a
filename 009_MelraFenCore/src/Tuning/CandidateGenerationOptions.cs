namespace MelraFen.Core.Tuning;

/// <summary>
/// 후보 생성 단계의 입력 스위치 — 현재는 상한(개수)만 둔다.
/// </summary>
public sealed class CandidateGenerationOptions
{
    /// <summary>
    /// 반환할 후보 최대 개수(SqlOptimizer 가 만든 SuggestedSql 을 상한까지만 수집한다). 기본 8.
    /// </summary>
    public int MaxCandidates { get; init; } = 8;
}

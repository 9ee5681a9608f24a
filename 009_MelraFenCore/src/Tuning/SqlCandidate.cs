using MelraFen.Core.Optimization;

namespace MelraFen.Core.Tuning;

/// <summary>
/// <see cref="CandidateGenerationService"/> 가 만든 SQL 재작성 후보 하나.
/// 정적 제안일 뿐 — 의미 동치는 결과 검증으로 별도 확인해야 하는 대상이다.
/// </summary>
/// <param name="Sql">후보 SQL 본문 — 힌트의 SuggestedSql 을 트림한 값(기준 SQL 과 다른 문자열).</param>
/// <param name="Label">후보 한 줄 요약(힌트 Title).</param>
/// <param name="RuleId">근거 규칙 ID.</param>
/// <param name="Severity">힌트의 severity 를 그대로 옮긴 값.</param>
/// <param name="Rationale">후보 선정 이유(힌트 WhySlow).</param>
/// <param name="LabelKey">요약 표시 키(힌트 TitleKey).</param>
/// <param name="LabelArgs">요약 표시 키의 보간 인자.</param>
/// <param name="RationaleKey">선정 이유 표시 키(힌트 WhySlowKey).</param>
/// <param name="RationaleArgs">선정 이유 표시 키의 보간 인자.</param>
public sealed record SqlCandidate(
    string Sql,
    string Label = "",
    string RuleId = "",
    HintSeverity Severity = HintSeverity.Info,
    string Rationale = "",
    string LabelKey = "",
    object?[]? LabelArgs = null,
    string RationaleKey = "",
    object?[]? RationaleArgs = null);

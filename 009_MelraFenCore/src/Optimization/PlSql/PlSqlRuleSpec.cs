namespace MelraFen.Core.Optimization.PlSql;

/// <summary>
/// 한 규칙의 메타 + 탐지 로직. 카탈로그(<see cref="PlSqlRuleCatalog"/>)가 정적 배열로 보유하며,
/// <see cref="PlSqlRuleRunner"/>가 AnalysisStage 필터링 및 finding 우선순위 정렬을 담당한다.
/// </summary>
/// <param name="RuleId">B01~B12 ID.</param>
/// <param name="TitleKey">i18n key for title.</param>
/// <param name="TitleFallback">i18n fallback title (display).</param>
/// <param name="WhySlowKey">i18n key.</param>
/// <param name="WhySlowFallback">i18n fallback ("왜 느릴까?").</param>
/// <param name="DescriptionKey">i18n key.</param>
/// <param name="DescriptionFallback">i18n desc fallback.</param>
/// <param name="BaseSeverity">rule의 default severity. finding이 override 가능.</param>
/// <param name="Category">display: "성능", "안전성", "품질".</param>
/// <param name="DocAnchor">HTML5 docId (예: "b01-sysdate").</param>
/// <param name="Weight">priorityScore 산출 시 곱해지는 가중치.</param>
/// <param name="Evidence">"탐지:" 라인 본문 verbatim 인용. <br/>
/// Why it matters 인라인 태그 렌더 시 textContent 직접 대입 → HTML escape 필수.</param>
/// <param name="RequiredStage">이 규칙이 fire할 수 있는 가장 빠른 stage. 코드 텍스트 단독으로 결정 가능하면 <see cref="PlSqlAnalysisStage.StaticFast"/>.</param>
/// <param name="Detect">실제 탐지 로직. context의 필드(SourceText, CodeData, ExplainPlanData, ...)를 사용한다.</param>
/// <param name="SuggestedTemplate">권장(개선) 코드 템플릿. 끝줄은 정적 1줄 노트로 끝나야 한다.</param>
public sealed record PlSqlRuleSpec(
    string RuleId,
    string TitleKey,
    string TitleFallback,
    string WhySlowKey,
    string WhySlowFallback,
    string DescriptionKey,
    string DescriptionFallback,
    HintSeverity BaseSeverity,
    string Category,
    string DocAnchor,
    int Weight,
    string Evidence,
    PlSqlAnalysisStage RequiredStage,
    Func<PlSqlAnalysisContext, IEnumerable<PlSqlFinding>> Detect,
    string SuggestedTemplate);

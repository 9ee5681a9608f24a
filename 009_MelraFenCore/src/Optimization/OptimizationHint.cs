namespace MelraFen.Core.Optimization;

/// <summary>
/// 리포트에 렌더되고 보고서에 저장되는 최적화 힌트 하나.
/// </summary>
public class OptimizationHint
{
    public string Title { get; set; } = string.Empty;
    public HintSeverity Severity { get; set; }

    public string WhySlow { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Null here, unlike the empty-string defaults of the text properties.
    /// </summary>
    public string? SuggestedSql { get; set; }

    public string RuleId { get; set; } = string.Empty;

    /// <summary>제목의 번역 리소스 키.</summary>
    public string TitleKey { get; set; } = string.Empty;

    public string WhySlowKey { get; set; } = string.Empty;

    public string DescriptionKey { get; set; } = string.Empty;
    public string CategoryKey { get; set; } = string.Empty;

    /// <summary>
    /// <see cref="CategoryKey"/> 로 번역한 표시용 문자열.
    /// </summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// <see cref="DescriptionKey"/> 문구에 채워 넣을 값.
    /// </summary>
    public object[]? DescriptionArgs { get; set; }

    /// <summary>제목을 조합해야 하는 규칙만 채운다.</summary>
    public object[]? TitleArgs { get; set; }

    /// <summary>원인 문장을 조합해야 하는 규칙만 채운다.</summary>
    public object[]? WhySlowArgs { get; set; }

    public string? DocAnchor { get; set; }

    /// <summary>심각도별 표시 색.</summary>
    public string SeverityColor =>
        Severity switch { HintSeverity.Critical => "#E05252", HintSeverity.Warning => "#F5A623", _ => "#4EC94E" };

    /// <summary>
    /// Any severity other than Critical and Warning falls to the lowest tier in the color, label
    /// and key switches alike. A new HintSeverity value must be added to all three.
    /// </summary>
    public string SeverityLabel =>
        Severity switch { HintSeverity.Critical => "위험", HintSeverity.Warning => "경고", _ => "참고" };

    /// <summary>
    /// 심각도 표시 문구의 번역 리소스 키.
    /// </summary>
    public string SeverityKey =>
        Severity switch { HintSeverity.Critical => "Hint_Severity_High", HintSeverity.Warning => "Hint_Severity_Mid", _ => "Hint_Severity_Low" };

    /// <summary>
    /// Description 이 실행 가능한 힌트가 아니라 일반 판단으로 합성된 것인지.
    /// </summary>
    public bool IsSynthetic { get; set; }
}

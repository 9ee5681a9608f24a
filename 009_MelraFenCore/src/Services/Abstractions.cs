namespace MelraFen.Core.Services;

/// <summary>
/// AI 코드 보조 항목을 분류하는 심각도입니다.
/// </summary>
public enum AuditSeverity
{
    /// <summary>즉시 확인이 필요한 위험 항목</summary>
    Critical,

    /// <summary>성능 또는 보안 위험이 의심되는 항목</summary>
    Warning,

    /// <summary>개선을 권장하는 정보성 항목</summary>
    Info
}

/// <summary>
/// AI SQL 코드 감리에서 발견된 단일 항목을 표현합니다.
/// </summary>
public record AuditFinding(AuditSeverity Severity, string Category, string Message, string Suggestion);

/// <summary>
/// AI SQL 코드 감리 결과를 표현합니다.
/// </summary>
public record AuditResult(string Sql, IReadOnlyList<AuditFinding> Findings);

namespace MelraFen.Core.Services;

/// <summary>
/// 품질 규칙 하나의 검증 결과.
/// </summary>
public record RuleValidationResult(
    string RuleId,
    string RuleName,
    bool Passed,
    long ViolationCount,
    string CheckSql);

/*
 * Positional records for lint findings with a line and severity, naming findings with a suggested
 * name, and quality rules scoped to an owner, table and column.
 */
namespace MelraFen.Core.Services;

public record LintIssue(
    string ObjectName,
    string ObjectType,
    string Owner,
    int Line,
    LintSeverity Severity,
    string RuleCode,
    string Message);

public record NamingIssue(
    string ObjectType,
    string ObjectName,
    string RuleId,
    string RuleDescription,
    string Suggestion);

public record QualityRule(
    string Id,
    string Name,
    string Owner,
    string TableName,
    string ColumnName,
    RuleKind Kind,
    string Parameter);

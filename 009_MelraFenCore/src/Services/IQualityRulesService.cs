/*
 * Stores QualityRule records by string id through list, save and delete calls that need no
 * session. It validates one rule, or all rules, through an IOracleSession.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IQualityRulesService
{
    Task<IReadOnlyList<QualityRule>> ListRulesAsync(CancellationToken ct = default);
    Task SaveRuleAsync(QualityRule rule, CancellationToken ct = default);
    Task DeleteRuleAsync(string id, CancellationToken ct = default);
    Task<RuleValidationResult> ValidateAsync(QualityRule rule, IOracleSession session, CancellationToken ct = default);
    /// <summary>
    /// Returns one RuleValidationResult per rule checked.
    /// </summary>
    Task<IReadOnlyList<RuleValidationResult>> ValidateAllAsync(IOracleSession session, CancellationToken ct = default);
}

/*
 * Pairs the rewritten expression with the catalog entries of the rules Minimize applied; when
 * Minimize fails it pairs the untouched input with an empty list.
 */
namespace MelraFen.Core.RelationalAlgebra;

/// <summary>적용한 규칙 하나 — 이름과 얻는 점, 출처.</summary>
public sealed record RaRuleInfo(string Id, string ResourceKey, string Label, string BenefitKey, string Benefit, string Source);

public sealed class RaMinimizeOutcome
{
    public RaMinimizeOutcome(RaExpr expr, IReadOnlyList<RaRuleInfo> rules)
    {
        Expr         = expr;
        AppliedRules = rules;
    }

    public RaExpr Expr { get; }
    public IReadOnlyList<RaRuleInfo> AppliedRules { get; }
}

namespace MelraFen.Core.RelationalAlgebra;

/// <summary>
/// 간단히 쓸 SQL 한 줄을 정해진 규칙대로 덜 쓰도록 고쳐 보여주는 일의 으뜸 입구예요(읽기 전용 —
/// 실행하지 않아요). 함수 한 번 부르는 것으로 끝나요: 풀이 → 식 트리로 풀어냄 →
/// 정해진 규칙대로 덜 쓰게 함 → SQL 로 되돌림.
/// </summary>
public static class RaMinimalAnalyzer
{
    // 원식만 보일 때 따라붙는 말: 풀지 못한 까닭(Reason)을 {0} 자리에 채워요.
    public const string OriginalOnlyKey = "Ra_Skip_OriginalOnly";
    public const string OriginalOnlyFallback = "{0} — 원식만 보여드려요";

    public static RaResult Analyze(string? sql, RaStrength strength = RaStrength.Conservative)
    {
        try
        {
            // Only the root is checked for RaUnsupported. Unsupported pieces deeper in the tree go
            // on to the minimizer.
            var tree = RaSqlParser.Parse(sql);

            // 풀지 못했으면 원식만 보여주어요.
            if (tree is RaUnsupported u)
                return Fail(RaStatus.Unsupported, u.ReasonKey, string.Format(OriginalOnlyFallback, u.Reason), strength);

            var original    = RaNotationRenderer.Render(tree, false);
            var outcome     = RaMinimizer.Minimize(tree, strength);
            // This is rendered with the same flag as the original, so the ordinal text comparison
            // below is a fair check for change.
            var labels      = RaNotationRenderer.Render(outcome.Expr, false);

            // On render failure, both notations hold the original, the counts are equal, and no
            // rules or notes are reported.
            if (!RaSqlRenderer.TryRender(outcome.Expr, out var minimizedSql))
            {
                return new RaResult(RaStatus.Failed, "Ra_Status_Failed",
                    "최소식을 SQL 로 되돌리지 못해서 원식을 그대로 뒀어요",
                    original, original, string.Empty, Array.Empty<RaRuleInfo>(), Array.Empty<RaNote>(),
                    tree.NodeCount(), tree.NodeCount(), strength);
            }

            var notes = BuildNotes(tree);

            // Whether the query is already minimal is decided by the notation text, not by node
            // count. Any rules the minimizer applied are dropped here.
            if (string.Equals(labels, original, StringComparison.Ordinal))
            {
                return new RaResult(RaStatus.AlreadyMinimal, "Ra_Status_AlreadyMinimal",
                    "이미 가장 간단한 모양이에요 — 줄일 게 없었어요",
                    original, labels, minimizedSql, Array.Empty<RaRuleInfo>(), notes,
                    tree.NodeCount(), outcome.Expr.NodeCount(), strength);
            }

            return new RaResult(RaStatus.Minimized, "Ra_Status_Minimized",
                "최소식으로 줄였어요",
                original, labels, minimizedSql, outcome.AppliedRules, notes,
                tree.NodeCount(), outcome.Expr.NodeCount(), strength);
        }
        catch (Exception)
        {
            // 풀다/짜맞추다/만들다 과정에서 막히면 원식을 지켜요.
            return Fail(RaStatus.Failed, "Ra_Status_Failed", "최소식을 만들다 막혀서 원식을 그대로 뒀어요", strength);
        }
    }

    /// <summary>
    /// Failures carry empty notation and SQL and zero node counts, but keep the requested strength.
    /// </summary>
    private static RaResult Fail(RaStatus status, string key, string message,
                                 RaStrength strength) => new(
        status, key, message,
        string.Empty, string.Empty, string.Empty,
        Array.Empty<RaRuleInfo>(), Array.Empty<RaNote>(), 0, 0, strength);

    /// <summary>뜻을 모르는 조건이 있는 경우, 바깥조인이 있는 경우만 칸에 말해요.</summary>
    private static IReadOnlyList<RaNote> BuildNotes(RaExpr tree)
    {
        var notes = new List<RaNote>();
        if (HasOpaqueCondition(tree))
            notes.Add(new RaNote("Ra_Note_Opaque", "서브쿼리나 ROWNUM 이 든 조건은 뜻이 바뀔 수 있어 그대로 뒀어요"));
        if (HasOuterJoin(tree))
            notes.Add(new RaNote("Ra_Note_OuterJoin", "바깥조인 아래로는 조건을 내리지 않았어요 — 내리면 뜻이 달라져요"));
        return notes;
    }

    /// <summary>
    /// A join's ON condition is checked too, and a join with no ON is skipped.
    /// </summary>
    private static bool HasOpaqueCondition(RaExpr e) => e switch
    {
        RaSelect s => s.Condition.IsOpaque || e.Children().Any(HasOpaqueCondition),
        RaJoin j   => (j.Condition is { IsOpaque: true }) || e.Children().Any(HasOpaqueCondition),
        _          => e.Children().Any(HasOpaqueCondition),
    };

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so every node's children are searched unless an outer join
    /// was already found.
    /// </summary>
    private static bool HasOuterJoin(RaExpr e) =>
        e is RaJoin j && j.IsOuter || e.Children().Any(HasOuterJoin);
}

using MelraFen.Core.Models;

namespace MelraFen.Core.Optimization;

/// <summary>
/// 실행계획의 SORT (ORDER BY) 단계마다 정렬할 행 수와 정렬이 더한 비용(자기 비용 − 자식 비용)을 본다.
/// 1만 행을 넘거나 전체 비용의 20% 이상이면 힌트를 내고, 10만 행을 넘거나 절반 이상이면 경고로 올린다.
/// 상위 N건 정렬(ORDER BY STOPKEY)은 이미 줄인 정렬이라 보지 않는다. 실행계획이 없으면 아무것도 내지 않는다.
/// </summary>
public class OrderByCostRule : IOptimizationRule
{
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (plan == null) yield break;
        // The total falls back to the root's cost when the tree carries no total.
        long total = plan.TotalCost > 0 ? plan.TotalCost : plan.Root?.Cost ?? 0;
        var sorts = plan.AllNodes.Where(n =>
            n.Operation.Equals("SORT", StringComparison.OrdinalIgnoreCase) &&
            n.Options.Equals("ORDER BY", StringComparison.OrdinalIgnoreCase));
        foreach (var n in sorts)
        {
            // Rows to sort come from the input when known; an unknown count is 0.
            var rows = n.Children.Select(c => c.Cardinality).FirstOrDefault(c => c.HasValue) ?? n.Cardinality ?? 0;
            var own = Math.Max(0, (n.Cost ?? 0) - n.Children.Sum(c => c.Cost ?? 0));
            var pct = total > 0 ? own * 100.0 / total : 0;
            if (rows <= 10_000 && pct < 20) continue;
            var sev = rows > 100_000 || pct >= 50 ? HintSeverity.Warning : HintSeverity.Info;

            yield return new OptimizationHint
            {
                RuleId = "ORD001", Category = "정렬", CategoryKey = "Hint_Cat_Sort", Severity = sev,
                TitleKey = "SqlRule_ORD001_Title", Title = "ORDER BY 정렬 비용: {0:N0}행", TitleArgs = new object[]{ rows },
                WhySlowKey = "SqlRule_ORD001_Why", WhySlow = "{0:N0}행을 정렬해요. 정렬이 전체 비용의 {1:N0}%를 차지하고, 메모리가 모자라면 임시 공간(TEMP)에 써 가며 정렬해요.", WhySlowArgs = new object[]{ rows, pct },
                DescriptionKey = "SqlRule_ORD001_Desc", Description = "조건 컬럼 뒤에 정렬 컬럼을 붙인 인덱스가 있으면 인덱스 순서대로 읽어 정렬 단계를 없앨 수 있어요. 상위 N건만 필요하면 FETCH FIRST n ROWS ONLY 로 정렬 범위를 줄이세요.",
                SuggestedSql = "-- 정렬 키를 포함한 인덱스 예시\nCREATE INDEX IDX_SORT ON 테이블(조건컬럼, 정렬컬럼);\n-- 상위 N건만 필요하면\nSELECT ... ORDER BY 정렬컬럼 FETCH FIRST 100 ROWS ONLY"
            };
        }
    }
}

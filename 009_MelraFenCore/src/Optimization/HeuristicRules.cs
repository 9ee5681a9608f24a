/*
 * Inspects a parsed execution plan rather than the SQL text, and turns matching plan shapes into
 * OptimizationHint objects that pair resource keys with Korean fallback text. Each rule is a lazy
 * iterator, so nothing is examined until the caller enumerates the result. A null plan yields no
 * hints. The join and skip-scan checks can yield one hint per matching node, while the index-free
 * check yields at most one per plan.
 */
using System.Text.RegularExpressions;
using MelraFen.Core.Models;

namespace MelraFen.Core.Optimization;

public class NestedLoopLargeTableRule : IOptimizationRule
{
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (plan == null) yield break;
        foreach (var nl in plan.AllNodes.Where(n => n.IsNestedLoop))
        {
            // The rule treats the last child as the loop's inner input. A node with no children
            // gives null here and is skipped.
            var inner = nl.Children.LastOrDefault();
            // The test is strictly greater than 50000, so 50000 yields nothing and 50001 yields a
            // hint. A null cardinality compares false and is skipped. {0:N0} renders a value such
            // as 120000 with group separators.
            if (inner != null && inner.Cardinality > 50000)
                yield return new OptimizationHint
                {
                    RuleId = "NL001", Category = "조인", CategoryKey = "Hint_Cat_Join", Severity = HintSeverity.Warning,
                    TitleKey = "SqlRule_NL001_Title", Title = "대용량 테이블 Nested Loop",
                    WhySlowKey = "SqlRule_NL001_Why", WhySlow = "큰 테이블({0:N0}행)을 루프로 반복 검색해서 조인이 느려요.", WhySlowArgs = new object[]{ inner.Cardinality ?? 0L },
                    DescriptionKey = "SqlRule_NL001_Desc", Description = "Nested Loop 내부 테이블 예상 {0:N0}행. Hash Join으로 변경을 검토하세요.", DescriptionArgs = new object[]{ inner.Cardinality ?? 0L },
                    SuggestedSql = "-- Hash Join 힌트 예시\nSELECT /*+ USE_HASH(테이블명) */ ..."
                };
        }
    }
}

public class IndexlessScanRule : IOptimizationRule
{
    private static readonly Regex _hasWhere = new(@"\bWHERE\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (plan == null) yield break;
        var hasFts = plan.AllNodes.Any(n => n.IsFullTableScan);
        var hasIdx = plan.AllNodes.Any(n => n.IsIndexScan);
        // Fires only when the plan has at least one full table scan, no index scan anywhere, and a
        // whole-word WHERE in the SqlScrub.Strip output. A plan with one full scan and one index
        // scan yields nothing.
        if (hasFts && !hasIdx && _hasWhere.IsMatch(MelraFen.Core.Text.SqlScrub.Strip(sql)))
            yield return new OptimizationHint
            {
                RuleId = "IDX001", Category = "인덱스", CategoryKey = "Hint_Cat_Index", Severity = HintSeverity.Warning,
                TitleKey = "SqlRule_IDX001_Title", Title = "인덱스를 전혀 쓰지 않는 실행계획",
                WhySlowKey = "SqlRule_IDX001_Why", WhySlow = "WHERE 조건이 있는데도 인덱스를 하나도 안 타고 전체를 읽고 있어요.",
                DescriptionKey = "SqlRule_IDX001_Desc", Description = "등치(=) 조건 컬럼을 선두로 둔 결합 인덱스 생성을 검토하세요. 선행 컬럼이 등치 조건이어야 인덱스가 잘 걸려요.",
                SuggestedSql = "-- 결합 인덱스(선두=등치조건) 예시\nCREATE INDEX IDX_COMPOSITE ON 테이블(등치컬럼, 범위컬럼);"
            };
    }
}

public class IndexSkipScanRule : IOptimizationRule
{
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (plan == null) yield break;
        // Matches nodes whose Operation is exactly INDEX, in any case, and whose Options contain
        // SKIP. Each such node gets its own Info hint titled with its ObjectName.
        var skipNodes = plan.AllNodes.Where(n =>
            n.Operation.Equals("INDEX", StringComparison.OrdinalIgnoreCase) &&
            n.Options.Contains("SKIP", StringComparison.OrdinalIgnoreCase));
        foreach (var n in skipNodes)
        {
            yield return new OptimizationHint
            {
                RuleId = "SKP001", Category = "인덱스", CategoryKey = "Hint_Cat_Index", Severity = HintSeverity.Info,
                TitleKey = "SqlRule_SKP001_Title", Title = "INDEX SKIP SCAN: {0}", TitleArgs = new object[]{ n.ObjectName },
                WhySlowKey = "SqlRule_SKP001_Why", WhySlow = "복합 인덱스의 선두 컬럼을 건너뛰며 스캔해서 부분 최적화만 돼요.",
                DescriptionKey = "SqlRule_SKP001_Desc", Description = "자주 쓰는 조건 컬럼이 선두가 되도록 결합 인덱스 컬럼 순서를 재설계하면 더 빨라요."
            };
        }
    }
}

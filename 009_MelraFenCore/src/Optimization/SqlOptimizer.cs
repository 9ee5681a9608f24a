using MelraFen.Core.Models;

namespace MelraFen.Core.Optimization;

/// <summary>
/// 권고 사항을 만드는 엔진. SQL 텍스트와 실행계획에 정적 규칙을 적용해
/// 안티패턴을 찾아 설명한다.
/// </summary>
public class SqlOptimizer
{
    private readonly List<IOptimizationRule> _rules;
    /// <summary>권고 패널에 보일 수 있는 상한 건수. 이를 넘는 사실은 TotalFound로 감추지 않고 드러낸다.</summary>
    public const int MaxHints = 20;

    public SqlOptimizer()
    {
        _rules = new List<IOptimizationRule>
        {
            new FullTableScanRule(),
            new NestedLoopLargeTableRule(),
            new IndexlessScanRule(),
            new IndexSkipScanRule(),
            new SelectStarRule(),
            new ImplicitConversionRule(),
            new DateFormatCompareRule(),
            new FunctionOnColumnRule(),
            new MissingWhereClauseRule(),
            new NotEqualRule(),
            new NotInSubqueryRule(),
            new OrConditionRule(),
            new UnionInsteadOfUnionAllRule(),
            new RownumWithOrderByRule(),
            new LikeLeadingWildcardRule(),
            new DistinctRule(),
            new CorrelatedSubqueryRule(),
            new HavingNonAggregateRule(),
            new LiteralInsteadOfBindRule(),
            new OrderByCostRule(),
        };
    }

    /// <summary>
    /// Run 결과의 권고 목록만 돌려준다. 기존 호출부 호환.
    /// </summary>
    public List<OptimizationHint> Analyze(string sql, ExecutionPlanTree? plan = null)
    {
        return Run(sql, plan).Hints.ToList();
    }

    /// <summary>
    /// SQL 텍스트 + 실행계획으로 분석한다. 결과는 심각도 순(동률은 카테고리 → 규칙번호)으로 정렬되어
    /// 여러 번 실행해도 같은 결과를 준다. 동일 규칙·동일 대상의 중복은 첫 건만 남긴다.
    /// </summary>
    public OptimizerResult Run(string sql, ExecutionPlanTree? plan = null)
    {
        var all = new List<OptimizationHint>();
        foreach (var rule in _rules)
        {
            // A null sql is passed to every rule as an empty string, and a rule that throws
            // contributes no hints.
            try { all.AddRange(rule.Evaluate(sql ?? string.Empty, plan)); }
            catch { /* 한 규칙이 터진다고 전체 권고가 멈추지 않도록 격리 */ }
        }

        // 같은 규칙이 같은 대상(제목·인자)에 대해 겹쳐 나온 경우에만 하나로 접는다.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var deduped = new List<OptimizationHint>();
        foreach (var h in all)
        {
            var key = h.RuleId + "\u0001" + ExtractObject(h);
            if (seen.Add(key)) deduped.Add(h);
        }

        // Ordinal ties on Category and RuleId make the order repeatable from run to run, because
        // severity alone leaves ties.
        var sorted = deduped
            .OrderByDescending(h => h.Severity)
            .ThenBy(h => h.Category, StringComparer.Ordinal)
            .ThenBy(h => h.RuleId, StringComparer.Ordinal)
            .ToList();

        int total = sorted.Count;
        // With no findings, a single synthetic OK000 hint is returned with TotalFound set to 0, so
        // the count never includes it.
        if (total == 0)
        {
            return new OptimizerResult
            {
                Hints = new[] { CleanHint() },
                TotalFound = 0,
                Truncated = false,
                IsClean = true,
            };
        }

        // Truncation is applied after sorting, so the hints that are dropped are always the lowest
        // ranked.
        var shown = sorted.Take(MaxHints).ToList();
        return new OptimizerResult
        {
            Hints = shown,
            TotalFound = total,
            Truncated = total > MaxHints,
            IsClean = false,
        };
    }

    /// <summary>같은 규칙이 여러 위치에서 지적할 때, 서로 다른 대상(테이블/컬럼)을 구분하는 키.</summary>
    private static string ExtractObject(OptimizationHint h)
    {
        var p = h.Title;
        if (string.IsNullOrEmpty(p)) return string.Empty;
        // 제목 템플릿에 인자까지 붙인 키를 쓴다 — 대상이 다르면 다른 키가 된다.
        return h.TitleArgs is { Length: > 0 }
            ? h.Title + "\u0001" + string.Join('\u0001', h.TitleArgs.Select(a => a?.ToString() ?? string.Empty))
            : h.Title;
    }

    private static OptimizationHint CleanHint() => new()
    {
        RuleId = "OK000",
        Severity = HintSeverity.Info,
        Category = "점검",
        CategoryKey = "Hint_Cat_Check",
        IsSynthetic = true,
        TitleKey = "SqlRule_OK000_Title",
        Title = "특이사항 없음",
        WhySlowKey = "SqlRule_OK000_Why",
        WhySlow = "눈에 띄는 안티패턴을 찾지 못했어요.",
        DescriptionKey = "SqlRule_OK000_Desc",
        Description = "정적 규칙 기준 통과했어요. 실행계획을 함께 보면 더 정확하게 볼 수 있어요.",
    };
}

/// <summary>
/// 권고 결과. Hints는 상한(MaxHints) 이내로만 들어 있고 TotalFound는 전체 건수다. Truncated가 true이면
/// 일부가 접혀 있으니 "N건 중 N건 표시"로 고지해야 한다.
/// </summary>
public sealed class OptimizerResult
{
    public IReadOnlyList<OptimizationHint> Hints { get; init; } = Array.Empty<OptimizationHint>();

    /// <summary>찾아낸 전체 권고 건수(상한 적용 전).</summary>
    public int TotalFound { get; init; }

    /// <summary>TotalFound가 표시 상한을 넘어 접혔는지.</summary>
    public bool Truncated { get; init; }

    /// <summary>눈에 띄는 항목이 없어 "특이사항 없음" 하나만 내놓았는지.</summary>
    public bool IsClean { get; init; }

    /// <summary>접혀 있는 건수(표시하지 않은 개수).</summary>
    public int HiddenCount => Truncated ? TotalFound - Hints.Count : 0;
}

#region 규칙 구현

/// <summary>FTS001: 전체 테이블 풀 스캔(실행계획 TABLE ACCESS FULL)</summary>
public class FullTableScanRule : IOptimizationRule
{
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree? plan)
    {
        if (plan is null) yield break;

        foreach (var node in plan.AllNodes.Where(n => n.IsFullTableScan))
        {
            // An unknown cardinality counts as 0, which gives Info severity; more than 100,000
            // rows is Critical and more than 10,000 is Warning.
            var card = node.Cardinality ?? 0;
            HintSeverity sev = card > 100_000 ? HintSeverity.Critical
                             : card > 10_000  ? HintSeverity.Warning
                             : HintSeverity.Info;

            yield return new OptimizationHint
            {
                RuleId       = "FTS001",
                Category     = "계획", CategoryKey = "Hint_Cat_Plan",
                Severity = sev,
                TitleKey = "SqlRule_FTS001_Title", Title = "Full Table Scan: {0}", TitleArgs = new object?[] { node.ObjectName },
                WhySlowKey = "SqlRule_FTS001_Why", WhySlow = "인덱스 없이 {0} 전체({1:N0}행)를 처음부터 끝까지 읽어요.", WhySlowArgs = new object?[] { node.ObjectName, card },
                DescriptionKey = "SqlRule_FTS001_Desc", Description = "{0} 테이블 전체 스캔 감지 (예상 {1:N0}행). 조건 컬럼에 인덱스 생성을 검토하세요.", DescriptionArgs = new object?[] { node.ObjectName, card },
                SuggestedSql = $"-- 인덱스 생성 예시\nCREATE INDEX IDX_{node.ObjectName}_COL ON {node.ObjectName}(조건컬럼);",
            };
        }
    }
}
#endregion

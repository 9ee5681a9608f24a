using System.Text.RegularExpressions;

namespace MelraFen.Core.Optimization.PlSql;

/// <summary>
/// 비용 모델 — "몇 번쯤 실행되나"로 경고 순서를 매긴다.
/// 루프 횟수를 모르면 기본값을 쓰고 그 사실을 드러낸다 (bool IsKnown).
/// </summary>
public static class PlSqlCostModel
{
    public const int DefaultCursorLoopIterations = 1000;
    public const int DefaultUnknownLoopIterations = 100;

    private static readonly Regex RxRange = new(
        @"\bIN\s+(?:REVERSE\s+)?(\d+)\s*\.\.\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxLimit = new(
        @"\bLIMIT\s+(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>루프 하나의 반복 횟수 추정. 구문에서 읽히지 않는 것은 추정값이라고 표시한다.</summary>
    public static PlSqlIterationEstimate EstimateIterations(PlSqlNaturalLoop loop, PlSqlMemberAnalysis member)
    {
        var header = loop.HeaderStatement;
        // 루프에 딸린 문장 중 LIMIT가 있으면 그것을 쓴다(BULK COLLECT LIMIT 루프의 보폭)
        foreach (var st in member.StatementsIn(loop))
        {
            var m = RxLimit.Match(st.Text);
            // A LIMIT value of zero or one too large for int is ignored.
            if (m.Success && int.TryParse(m.Groups[1].Value, out var lim) && lim > 0)
                return new PlSqlIterationEstimate(lim, true, "LIMIT");
        }

        if (header != null)
        {
            if (header.Kind == PlSqlStatementKind.ForRangeLoop)
            {
                var m = RxRange.Match(header.Text);
                if (m.Success && int.TryParse(m.Groups[1].Value, out var lo)
                               && int.TryParse(m.Groups[2].Value, out var hi))
                    return new PlSqlIterationEstimate(Math.Max(0, hi - lo + 1), true, "FOR 범위");

                // Bounds written as variables or expressions fall back to the default and are
                // marked as unknown.
                return new PlSqlIterationEstimate(DefaultUnknownLoopIterations, false, "FOR 범위(변수)");
            }
            if (header.Kind == PlSqlStatementKind.ForCursorLoop)
                return new PlSqlIterationEstimate(DefaultCursorLoopIterations, false, "커서 FOR");
        }
        return new PlSqlIterationEstimate(DefaultUnknownLoopIterations, false, "WHILE/LOOP");
    }

    /// <summary>
    /// 총 왕복 추정 — 문장당 왕복 수와 중첩 루프 반복의 곱.
    /// </summary>
    public static double EstimatedRoundTrips(IReadOnlyList<PlSqlIterationEstimate> iterations,
        int roundTripsPerStatement = 1)
    {
        double mult = roundTripsPerStatement;
        // Each loop counts at least once, so a zero-iteration estimate does not wipe out the
        // product, e.g. 10 × 0 × 5 gives 50.
        foreach (var it in iterations) mult *= Math.Max(1, it.Count);
        return mult;
    }

    /// <summary>
    /// 영향 점수 = log10(1 + 왕복) × 규칙 가중치 × 신뢰도.
    /// 신뢰도가 낮으면 감점한다.
    /// </summary>
    public static double Impact(double roundTrips, int ruleWeight, double confidence)
        => Math.Log10(1.0 + Math.Max(0, roundTrips)) * Math.Max(1, ruleWeight) * Math.Clamp(confidence, 0.0, 1.0);

    /// <summary>증거 줄에 붙일 짧은 횟수 표기.</summary>
    public static string DescribeIterations(IReadOnlyList<PlSqlIterationEstimate> iterations)
    {
        // No loops give an empty string, so callers can leave the text out.
        if (iterations.Count == 0) return string.Empty;
        var parts = iterations.Select(i => i.IsKnown ? $"{i.Count:N0}회" : $"약 {i.Count:N0}회(추정)");
        var joined = string.Join(" × ", parts);
        return iterations.Any(i => !i.IsKnown)
            ? $"{iterations.Count}중 루프 안 — {joined} (반복 횟수는 추정값이에요)"
            : $"{iterations.Count}중 루프 안 — {joined}";
    }
}

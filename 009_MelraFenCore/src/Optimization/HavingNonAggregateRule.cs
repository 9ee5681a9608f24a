using System.Text.RegularExpressions;
using MelraFen.Core.Models;

namespace MelraFen.Core.Optimization;

/// <summary>
/// HAVING 절을 최상위 AND 로 나눠, 집계 함수가 하나도 없는 조건마다 힌트를 낸다. 그런 조건은 그룹을 만든 뒤가 아니라
/// WHERE 에서 먼저 거를 수 있다. 집계와 섞인 OR 조건은 옮길 수 없으므로 건드리지 않는다.
/// </summary>
public class HavingNonAggregateRule : IOptimizationRule
{
    private static readonly Regex _having = new(@"\bHAVING\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A HAVING clause ends at one of these keywords at its own parenthesis depth, at a closing
    /// parenthesis that leaves its depth, at a semicolon, or at the end of the text.
    /// </summary>
    private static readonly Regex _clauseEnd = new(@"\G(ORDER\s+BY|UNION|INTERSECT|MINUS|EXCEPT|FETCH|OFFSET|WINDOW|MODEL)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _and = new(@"\GAND\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _between = new(@"\GBETWEEN\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _aggregate = new(
        @"\b(COUNT|SUM|AVG|MIN|MAX|STDDEV|STDDEV_POP|STDDEV_SAMP|VARIANCE|VAR_POP|VAR_SAMP|MEDIAN|LISTAGG|COLLECT|CORR|COVAR_POP|COVAR_SAMP|" +
        @"PERCENTILE_CONT|PERCENTILE_DISC|STATS_MODE|GROUPING|GROUPING_ID|XMLAGG|JSON_ARRAYAGG|JSON_OBJECTAGG|APPROX_COUNT_DISTINCT|APPROX_MEDIAN|ANY_VALUE)\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        var clean = MelraFen.Core.Text.SqlScrub.Strip(sql);
        // The scrubbed text keeps every offset, so the condition shown to the user is cut from the
        // original text, literals included. If the lengths ever differ the scrubbed text is shown.
        var shown = clean.Length == sql.Length ? sql : clean;
        foreach (Match m in _having.Matches(clean))
        {
            foreach (var (start, end) in Conjuncts(clean, m.Index + m.Length))
            {
                var cond = clean[start..end];
                if (string.IsNullOrWhiteSpace(cond) || _aggregate.IsMatch(cond)) continue;
                var text = Regex.Replace(shown[start..end], @"\s+", " ").Trim();
                yield return new OptimizationHint
                {
                    RuleId = "HAV001", Category = "재작성", CategoryKey = "Hint_Cat_Rewrite", Severity = HintSeverity.Warning,
                    TitleKey = "SqlRule_HAV001_Title", Title = "HAVING 절의 집계 아닌 조건: {0}", TitleArgs = new object[]{ text },
                    WhySlowKey = "SqlRule_HAV001_Why", WhySlow = "그룹을 다 만든 뒤에야 거르니, 버릴 행까지 전부 읽어서 정렬·집계해요.",
                    DescriptionKey = "SqlRule_HAV001_Desc", Description = "집계 함수를 쓰지 않는 HAVING 조건은 WHERE 절로 옮기면 그룹을 만들기 전에 걸러져 읽고 집계할 행이 줄어요. HAVING 에는 집계 조건(COUNT, SUM …)만 남기세요.",
                    SuggestedSql = $"-- 그룹 전에 거르기\nSELECT ... FROM 테이블\nWHERE {text}\nGROUP BY ...\nHAVING 집계조건"
                };
            }
        }
    }

    /// <summary>
    /// HAVING 뒤의 절을 최상위 AND 로 나눈 조각들의 (시작, 끝) 위치. BETWEEN x AND y 의 AND 는 나누지 않는다.
    /// </summary>
    private static List<(int Start, int End)> Conjuncts(string clean, int from)
    {
        var parts = new List<(int, int)>();
        int depth = 0, start = from, i = from;
        int pendingBetween = 0;
        while (i < clean.Length)
        {
            char c = clean[i];
            if (c == '(') { depth++; i++; continue; }
            if (c == ')')
            {
                // A closing parenthesis below the clause's own depth ends a HAVING inside a subquery.
                if (depth == 0) break;
                depth--; i++; continue;
            }
            if (c == ';') break;
            // Keywords are only tested at a word start at the clause's own depth.
            bool wordStart = char.IsLetter(c) && (i == 0 || !IsWordChar(clean[i - 1]));
            if (depth == 0 && wordStart)
            {
                if (_clauseEnd.IsMatch(clean, i)) break;
                var am = _and.Match(clean, i);
                if (am.Success)
                {
                    if (pendingBetween > 0) pendingBetween--;
                    else { parts.Add((start, i)); start = i + am.Length; }
                    i += am.Length;
                    continue;
                }
                var bm = _between.Match(clean, i);
                if (bm.Success) { pendingBetween++; i += bm.Length; continue; }
            }
            i++;
        }
        parts.Add((start, i));
        return parts;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';
}

using System.Text;
using System.Text.RegularExpressions;
using MelraFen.Core.Models;

namespace MelraFen.Core.Optimization;

/// <summary>
/// WHERE 뒤에서 컬럼을 문자열·숫자 리터럴과 비교하는 자리(=, &lt;&gt;, !=, ^=, &lt;, &gt;, &lt;=, &gt;=, LIKE)를 세어 한 건의 힌트를 낸다.
/// 제안 SQL 은 원문에서 그 리터럴들만 :b1, :b2 … 바인드로 바꾼 것이다.
/// ROWNUM·LEVEL 한도와 "1 = 1" 처럼 왼쪽도 숫자인 비교는 세지 않는다.
/// </summary>
public class LiteralInsteadOfBindRule : IOptimizationRule
{
    private static readonly Regex _where = new(@"\bWHERE\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group "left" is the operand just before the operator, group "op" the operator and group
    /// "lit" the quoted string (with doubled quotes) or the plain number after it.
    /// </summary>
    private static readonly Regex _compare = new(
        @"(?<left>[A-Za-z0-9_$#"".]+|\))\s*(?<op><>|!=|\^=|<=|>=|=|<|>|\bNOT\s+LIKE\b|\bLIKE\b)\s*(?<lit>'(?:[^']|'')*'|-?\d+(?:\.\d+)?(?![A-Za-z0-9_$#.]))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _numeric = new(@"^-?\d+(\.\d+)?$", RegexOptions.Compiled);

    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        // Literals must stay visible for the match, so only comments are blanked there. The fully
        // scrubbed copy tells whether an operator itself sits inside a string literal.
        var withLiterals = MelraFen.Core.Text.SqlScrub.StripComments(sql);
        var clean = MelraFen.Core.Text.SqlScrub.Strip(sql);
        if (withLiterals.Length != sql.Length || clean.Length != sql.Length) yield break;

        var w = _where.Match(clean);
        if (!w.Success) yield break;

        var found = new List<Group>();
        foreach (Match m in _compare.Matches(withLiterals, w.Index))
        {
            var op = m.Groups["op"];
            // An operator blanked in the scrubbed copy was inside a literal, not a real comparison.
            if (clean[op.Index] != withLiterals[op.Index]) continue;
            var left = m.Groups["left"].Value.Trim('"');
            if (left.Equals("ROWNUM", StringComparison.OrdinalIgnoreCase) || left.Equals("LEVEL", StringComparison.OrdinalIgnoreCase)) continue;
            if (_numeric.IsMatch(left)) continue;
            found.Add(m.Groups["lit"]);
        }
        if (found.Count == 0) yield break;

        // Literals are replaced from the end so earlier offsets stay valid; numbering follows the
        // order of appearance.
        var sb = new StringBuilder(sql);
        for (int i = found.Count - 1; i >= 0; i--)
            sb.Remove(found[i].Index, found[i].Length).Insert(found[i].Index, $":b{i + 1}");

        yield return new OptimizationHint
        {
            RuleId = "LIT001", Category = "바인드", CategoryKey = "Hint_Cat_Bind", Severity = HintSeverity.Info,
            TitleKey = "SqlRule_LIT001_Title", Title = "바인드 변수 대신 리터럴 사용 ({0}곳)", TitleArgs = new object[]{ found.Count },
            WhySlowKey = "SqlRule_LIT001_Why", WhySlow = "값이 바뀔 때마다 SQL 문장이 달라져서 매번 새로 파싱(하드 파싱)하고 공유 풀을 채워요.",
            DescriptionKey = "SqlRule_LIT001_Desc", Description = "조건 값을 :바인드 변수로 넘기면 값이 달라도 같은 커서와 실행계획을 재사용해요. 값 종류가 몇 개 안 되는 상수(상태 코드 등)는 리터럴이 히스토그램에 유리할 수도 있으니 함께 검토하세요.",
            SuggestedSql = sb.ToString()
        };
    }
}

/*
 * Applies regular-expression checks to the SQL text alone; none of these rules read the plan
 * argument. Most rules pass the text through SqlScrub.Strip first, while the two that look for a
 * quoted literal use SqlScrub.StripComments instead. Each Evaluate is a lazy iterator yielding at
 * most one OptimizationHint per statement, however often the pattern occurs. Each hint pairs
 * resource keys with Korean fallback text, optional format arguments and, for some rules, an
 * example rewrite in SuggestedSql. All patterns are static, compiled, case-insensitive Regex
 * instances shared across calls.
 */
using System.Text.RegularExpressions;
using MelraFen.Core.Models;

namespace MelraFen.Core.Optimization;

public class SelectStarRule : IOptimizationRule
{
    /// <summary>
    /// \s+ lets SELECT and * be separated by any whitespace, including a newline, so "select\n  *"
    /// matches. A t.* placed after a column list does not match, because * must directly follow the
    /// whitespace.
    /// </summary>
    private static readonly Regex _rx = new(@"\bSELECT\s+\*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (_rx.IsMatch(MelraFen.Core.Text.SqlScrub.Strip(sql)))
            yield return new OptimizationHint
            {
                RuleId = "SEL001", Category = "선택", CategoryKey = "Hint_Cat_Select", Severity = HintSeverity.Warning,
                TitleKey = "SqlRule_SEL001_Title", Title = "SELECT * 사용",
                WhySlowKey = "SqlRule_SEL001_Why", WhySlow = "필요 없는 컬럼까지 전부 가져와서 네트워크와 메모리를 낭비해요.",
                DescriptionKey = "SqlRule_SEL001_Desc", Description = "필요한 컬럼만 명시적으로 선택하면 네트워크/메모리 절약 및 인덱스 온리 스캔 가능.",
                SuggestedSql = sql.Replace("SELECT *", "SELECT 컬럼1, 컬럼2 /* 필요한 컬럼만 */", StringComparison.OrdinalIgnoreCase)
            };
    }
}

public class ImplicitConversionRule : IOptimizationRule
{
    /// <summary>
    /// Matches TO_CHAR wrapping a single bare word with no format argument, directly followed by =,
    /// as in TO_CHAR(emp_no) = '7'. A call with a format argument never matches here and is only
    /// caught by DateFormatCompareRule.
    /// </summary>
    private static readonly Regex _rx = new(@"TO_CHAR\s*\(\s*\w+\s*\)\s*=", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (_rx.IsMatch(MelraFen.Core.Text.SqlScrub.Strip(sql)))
            yield return new OptimizationHint
            {
                RuleId = "CNV001", Category = "형변환", CategoryKey = "Hint_Cat_Convert", Severity = HintSeverity.Warning,
                TitleKey = "SqlRule_CNV001_Title", Title = "암묵적 형 변환 감지",
                WhySlowKey = "SqlRule_CNV001_Why", WhySlow = "컬럼을 TO_CHAR()로 감싸면 인덱스가 통째로 무시돼요.",
                DescriptionKey = "SqlRule_CNV001_Desc", Description = "TO_CHAR()로 컬럼을 변환하면 인덱스가 사용되지 않습니다. 리터럴 값을 숫자로 변경하세요."
            };
    }
}

public class DateFormatCompareRule : IOptimizationRule
{
    // TO_CHAR(날짜컬럼,'YYYYMM') = '202403' 같은 패턴
    private static readonly Regex _rx = new(@"TO_CHAR\s*\(\s*\w+\s*,\s*'[^']*'\s*\)\s*(=|LIKE|IN|>|<|>=|<=)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        // The pattern needs a single-quoted format literal after the column, so the text goes
        // through StripComments rather than Strip. Among the operators, > is tried before >=. This
        // is harmless because only IsMatch is used: TO_CHAR(d, 'YYYY') >= '1' still matches.
        // Severity is Critical, above the Warning used by CNV001.
        if (_rx.IsMatch(MelraFen.Core.Text.SqlScrub.StripComments(sql)))
            yield return new OptimizationHint
            {
                RuleId = "DTF001", Category = "형변환", CategoryKey = "Hint_Cat_Convert", Severity = HintSeverity.Critical,
                TitleKey = "SqlRule_DTF001_Title", Title = "날짜를 문자로 가공해 비교",
                WhySlowKey = "SqlRule_DTF001_Why", WhySlow = "날짜 컬럼을 TO_CHAR로 문자로 바꿔 비교하면 날짜 인덱스를 못 써요.",
                DescriptionKey = "SqlRule_DTF001_Desc", Description = "TO_CHAR(날짜,'YYYYMM')='202403' 대신 범위조건(이상 AND 미만)을 쓰면 인덱스 범위 스캔이 가능합니다.",
                SuggestedSql = "-- 범위조건 예시\nWHERE 날짜컬럼 >= DATE '2024-03-01'\n  AND 날짜컬럼 <  DATE '2024-04-01'"
            };
    }
}

public class FunctionOnColumnRule : IOptimizationRule
{
    /// <summary>
    /// Group 1 captures the function name as written, for example upper in WHERE upper(name) = :n.
    /// The argument must be a single word directly followed by a comma or a closing parenthesis.
    /// </summary>
    private static readonly Regex _rx = new(@"\b(UPPER|LOWER|TRIM|SUBSTR|TO_DATE|NVL|DECODE)\s*\(\s*\w+\s*[,)]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _where = new(@"\bWHERE\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        var clean = MelraFen.Core.Text.SqlScrub.Strip(sql);
        // WHERE only has to appear somewhere in the text. The function is then searched across the
        // whole statement, so a listed function in the select list of any query with a WHERE also
        // triggers the hint.
        if (!_where.IsMatch(clean)) yield break;
        // Match returns only the first occurrence, so if UPPER and TRIM both appear, only the
        // earlier one names the hint. The captured text keeps its case, giving for example CREATE
        // INDEX IDX_FBI ON 테이블(upper(컬럼)); in SuggestedSql.
        var m = _rx.Match(clean);
        if (m.Success)
            yield return new OptimizationHint
            {
                RuleId = "FNC001", Category = "인덱스", CategoryKey = "Hint_Cat_Index", Severity = HintSeverity.Warning,
                TitleKey = "SqlRule_FNC001_Title", Title = "WHERE 절 컬럼에 함수 적용: {0}()", TitleArgs = new object[]{ m.Groups[1].Value },
                WhySlowKey = "SqlRule_FNC001_Why", WhySlow = "WHERE 절에서 {0}()를 쓰면 인덱스가 무용지물이 돼요.", WhySlowArgs = new object[]{ m.Groups[1].Value },
                DescriptionKey = "SqlRule_FNC001_Desc", Description = "컬럼에 함수를 적용하면 인덱스를 사용할 수 없습니다. 함수 기반 인덱스(FBI) 또는 조건 재작성(예 NVL 분해)을 고려하세요.",
                SuggestedSql = $"-- 함수 기반 인덱스 예시\nCREATE INDEX IDX_FBI ON 테이블({m.Groups[1].Value}(컬럼));"
            };
    }
}

public class MissingWhereClauseRule : IOptimizationRule
{
    private static readonly Regex _hasWhere = new(@"\bWHERE\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _isSelect = new(@"^\s*SELECT\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        var clean = MelraFen.Core.Text.SqlScrub.Strip(sql);
        // _isSelect is anchored to the start of the stripped text, so statements opening with
        // WITH, a parenthesis or DML yield nothing. A WHERE anywhere, even inside a subquery, also
        // suppresses the hint.
        if (!_isSelect.IsMatch(clean) || _hasWhere.IsMatch(clean)) yield break;
        yield return new OptimizationHint
        {
            RuleId = "WHR001", Category = "재작성", CategoryKey = "Hint_Cat_Rewrite", Severity = HintSeverity.Warning,
            TitleKey = "SqlRule_WHR001_Title", Title = "WHERE 절 없음",
            WhySlowKey = "SqlRule_WHR001_Why", WhySlow = "조건이 없으면 테이블 전체를 다 읽어야 해서 매우 느릴 수 있어요.",
            DescriptionKey = "SqlRule_WHR001_Desc", Description = "전체 테이블 조회입니다. 의도적이지 않다면 조건을 추가하세요."
        };
    }
}

public class NotEqualRule : IOptimizationRule
{
    /// <summary>
    /// Any &lt;&gt; or != in the stripped text triggers a single Info-level hint. IgnoreCase has no
    /// effect on these symbol-only alternatives.
    /// </summary>
    private static readonly Regex _rx = new(@"(<>|!=)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (_rx.IsMatch(MelraFen.Core.Text.SqlScrub.Strip(sql)))
            yield return new OptimizationHint
            {
                RuleId = "NEQ001", Category = "인덱스", CategoryKey = "Hint_Cat_Index", Severity = HintSeverity.Info,
                TitleKey = "SqlRule_NEQ001_Title", Title = "같지 않다 조건(NOT EQUAL) 사용",
                WhySlowKey = "SqlRule_NEQ001_Why", WhySlow = "'같지 않다' 조건은 인덱스를 범위로 쓸 수 없어서 스캔 범위가 커져요.",
                DescriptionKey = "SqlRule_NEQ001_Desc", Description = "NOT EQUAL 연산자는 인덱스 Range Scan을 방해할 수 있습니다. 가능하면 IN 또는 범위 조건으로 대체를 검토하세요."
            };
    }
}

public class NotInSubqueryRule : IOptimizationRule
{
    /// <summary>
    /// Requires NOT IN followed by an opening parenthesis and SELECT, so NOT IN (1, 2) with a
    /// literal list does not fire.
    /// </summary>
    private static readonly Regex _rx = new(@"\bNOT\s+IN\s*\(\s*SELECT\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (_rx.IsMatch(MelraFen.Core.Text.SqlScrub.Strip(sql)))
            yield return new OptimizationHint
            {
                RuleId = "NOT001", Category = "재작성", CategoryKey = "Hint_Cat_Rewrite", Severity = HintSeverity.Warning,
                TitleKey = "SqlRule_NOT001_Title", Title = "NOT IN 서브쿼리 — NULL 위험 + 안티조인 비효율",
                WhySlowKey = "SqlRule_NOT001_Why", WhySlow = "서브쿼리에 NULL이 하나라도 있으면 결과가 통째로 비고, 안티조인도 비효율적이에요.",
                DescriptionKey = "SqlRule_NOT001_Desc", Description = "NOT IN (SELECT ...) 는 NULL 안전하지 않고 비효율적입니다. NOT EXISTS 로 바꾸면 NULL 안전하고 안티조인 최적화도 잘 됩니다.",
                SuggestedSql = "-- NOT EXISTS 로 재작성\nWHERE NOT EXISTS (SELECT 1 FROM 서브 s WHERE s.키 = 외부.키)"
            };
    }
}

public class OrConditionRule : IOptimizationRule
{
    /// <summary>
    /// Word boundaries on both sides keep ORDER and FOR from matching. In ORDER, the R is followed
    /// by D, a word character, so the closing \b fails. In FOR, the F before O prevents the opening
    /// \b.
    /// </summary>
    private static readonly Regex _rx = new(@"\bOR\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (_rx.IsMatch(MelraFen.Core.Text.SqlScrub.Strip(sql)))
            yield return new OptimizationHint
            {
                RuleId = "ORC001", Category = "재작성", CategoryKey = "Hint_Cat_Rewrite", Severity = HintSeverity.Info,
                TitleKey = "SqlRule_ORC001_Title", Title = "OR 조건 감지",
                WhySlowKey = "SqlRule_ORC001_Why", WhySlow = "OR는 조건 분기가 많아서 인덱스가 제대로 작동하지 않을 수 있어요.",
                DescriptionKey = "SqlRule_ORC001_Desc", Description = "OR 조건은 인덱스 활용을 저해할 수 있습니다. UNION ALL 분리 또는 IN 절 변환을 고려하세요."
            };
    }
}

public class UnionInsteadOfUnionAllRule : IOptimizationRule
{
    /// <summary>
    /// The negative lookahead rejects UNION followed by whitespace and ALL, even across a line
    /// break, so "UNION\nALL" is skipped while UNION SELECT fires. One plain UNION among several
    /// UNION ALLs is enough to trigger the hint.
    /// </summary>
    private static readonly Regex _rx = new(@"\bUNION\b(?!\s+ALL\b)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (_rx.IsMatch(MelraFen.Core.Text.SqlScrub.Strip(sql)))
            yield return new OptimizationHint
            {
                RuleId = "UNI001", Category = "정렬", CategoryKey = "Hint_Cat_Sort", Severity = HintSeverity.Warning,
                TitleKey = "SqlRule_UNI001_Title", Title = "UNION (중복 제거 정렬 발생)",
                WhySlowKey = "SqlRule_UNI001_Why", WhySlow = "UNION은 중복을 없애려고 결과를 통째로 정렬해요 — 중복이 없다면 낭비예요.",
                DescriptionKey = "SqlRule_UNI001_Desc", Description = "두 결과에 중복이 없다는 것이 확실하면 UNION ALL 을 쓰면 정렬 비용이 사라집니다.",
                SuggestedSql = "-- 정렬 제거\n... UNION ALL ..."
            };
    }
}

public class RownumWithOrderByRule : IOptimizationRule
{
    private static readonly Regex _rownum = new(@"\bROWNUM\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _orderBy = new(@"\bORDER\s+BY\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        var clean = MelraFen.Core.Text.SqlScrub.Strip(sql);
        // Both words are searched independently anywhere in the statement. So ROWNUM in an outer
        // query that wraps an ordered subquery still triggers this Critical hint.
        if (_rownum.IsMatch(clean) && _orderBy.IsMatch(clean))
            yield return new OptimizationHint
            {
                RuleId = "RWN001", Category = "정확성", CategoryKey = "Hint_Cat_Correctness", Severity = HintSeverity.Critical,
                TitleKey = "SqlRule_RWN001_Title", Title = "ROWNUM + ORDER BY — 정렬 전에 잘림",
                WhySlowKey = "SqlRule_RWN001_Why", WhySlow = "ROWNUM은 정렬보다 먼저 매겨져서, 정렬한 상위 N건이 아니라 아무 N건이 잘려 나와요.",
                DescriptionKey = "SqlRule_RWN001_Desc", Description = "ROWNUM 건수 제한과 ORDER BY 를 같은 계층에서 쓰면 원하는 상위 N건이 안 나옵니다. FETCH FIRST n ROWS ONLY 를 쓰세요.",
                SuggestedSql = "-- 정확한 상위 N건\nSELECT ... ORDER BY 정렬키 FETCH FIRST 10 ROWS ONLY"
            };
    }
}

public class LikeLeadingWildcardRule : IOptimizationRule
{
    /// <summary>
    /// No word boundary precedes LIKE, so NOT LIKE '%x' also matches. The value must be a quoted
    /// literal starting with %, so LIKE :p and LIKE 'x%' never fire. StripComments is used because
    /// the check depends on that literal.
    /// </summary>
    private static readonly Regex _rx = new(@"LIKE\s+'%", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (_rx.IsMatch(MelraFen.Core.Text.SqlScrub.StripComments(sql)))
            yield return new OptimizationHint
            {
                RuleId = "LKW001", Category = "인덱스", CategoryKey = "Hint_Cat_Index", Severity = HintSeverity.Critical,
                TitleKey = "SqlRule_LKW001_Title", Title = "LIKE 앞쪽 와일드카드 ('%값')",
                WhySlowKey = "SqlRule_LKW001_Why", WhySlow = "앞에 %가 붙으면 인덱스를 아예 못 써서 전체 테이블을 다 뒤져요.",
                DescriptionKey = "SqlRule_LKW001_Desc", Description = "LIKE '%값' 패턴은 인덱스를 전혀 사용하지 못합니다. Oracle Text 인덱스 또는 검색 조건 재설계를 고려하세요."
            };
    }
}

public class DistinctRule : IOptimizationRule
{
    /// <summary>
    /// DISTINCT must directly follow SELECT, so COUNT(DISTINCT col) on its own does not trigger the
    /// hint.
    /// </summary>
    private static readonly Regex _rx = new(@"\bSELECT\s+DISTINCT\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (_rx.IsMatch(MelraFen.Core.Text.SqlScrub.Strip(sql)))
            yield return new OptimizationHint
            {
                RuleId = "DST001", Category = "정렬", CategoryKey = "Hint_Cat_Sort", Severity = HintSeverity.Info,
                TitleKey = "SqlRule_DST001_Title", Title = "DISTINCT 사용",
                WhySlowKey = "SqlRule_DST001_Why", WhySlow = "DISTINCT는 중복을 없애려 정렬/해시를 해서 비용이 들고, 조인이 부풀린 중복을 감추기도 해요.",
                DescriptionKey = "SqlRule_DST001_Desc", Description = "조인 카디널리티가 맞다면 DISTINCT 없이도 유일할 수 있습니다. 조인 조건을 점검해 불필요한 DISTINCT 를 제거하세요."
            };
    }
}

public class CorrelatedSubqueryRule : IOptimizationRule
{
    /// <summary>
    /// Singleline lets .* cross line breaks, so WHERE and EXISTS may sit on different lines, but
    /// EXISTS must come after some WHERE. NOT EXISTS matches too, since \b sits before EXISTS. The
    /// pattern does not look at whether the subquery refers to outer columns.
    /// </summary>
    private static readonly Regex _rx = new(@"\bWHERE\b.*\bEXISTS\s*\(\s*SELECT\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    public IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan)
    {
        if (_rx.IsMatch(MelraFen.Core.Text.SqlScrub.Strip(sql)))
            yield return new OptimizationHint
            {
                RuleId = "SUB001", Category = "재작성", CategoryKey = "Hint_Cat_Rewrite", Severity = HintSeverity.Warning,
                TitleKey = "SqlRule_SUB001_Title", Title = "상관 서브쿼리 (EXISTS)",
                WhySlowKey = "SqlRule_SUB001_Why", WhySlow = "바깥 행마다 서브쿼리를 반복 실행하면 행 수가 많을 때 비용이 크게 늘어요.",
                DescriptionKey = "SqlRule_SUB001_Desc", Description = "EXISTS 상관 서브쿼리는 조인이나 집계로 평탄화(flatten)할 수 있는지 검토하세요. 옵티마이저가 항상 풀어주지는 않습니다."
            };
    }
}

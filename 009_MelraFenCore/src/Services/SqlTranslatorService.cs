/*
 * Produces a Korean explanation of a SQL statement, either from an optional AI service or from
 * regular expressions that pick out common clauses. TranslateAsync tries the AI path only when the
 * service is present and reports itself configured. Any exception on that path falls through to
 * the rule-based path. Both paths return the original SQL, a full explanation text and a list of
 * step lines.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MelraFen.Core.Services;

public class SqlTranslatorService : ISqlTranslatorService
{
    private readonly INL2SqlService? _nl2Sql;

    public SqlTranslatorService(INL2SqlService? nl2Sql = null)
    {
        _nl2Sql = nl2Sql;
    }

    public async Task<TranslationResult> TranslateAsync(string sql, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sql))
            return new TranslationResult(sql, "SQL을 입력하세요.", Array.Empty<string>());

        // AI 사용 가능 시 AI 설명
        if (_nl2Sql?.IsConfigured == true)
        {
            var prompt = $"다음 Oracle SQL을 한국어로 단계별로 설명해주세요. 각 절(SELECT, FROM, WHERE, JOIN 등)의 의미와 전체 쿼리의 목적을 설명하세요:\n\n{sql}";
            try
            {
                // The SQL is passed on its own and is also embedded in the prompt.
                var aiExplanation = await _nl2Sql.ReviewSqlAsync(sql, prompt, ct);
                // Only lines that start with '-' or '•' after trimming, or with digits and a
                // period, are kept as steps. The digit test runs on the untrimmed line, so '  1.
                // FROM' with leading spaces is dropped, while '1. FROM' is kept. The full answer
                // is still returned as the explanation.
                var steps = aiExplanation
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Where(l => l.TrimStart().StartsWith('-') || l.TrimStart().StartsWith('•') || Regex.IsMatch(l, @"^\d+\."))
                    .Select(l => l.Trim())
                    .ToList();
                return new TranslationResult(sql, aiExplanation, steps);
            }
            catch { /* 실패 시 규칙 기반으로 폴백 */ }
        }

        return BuildRuleBasedTranslation(sql);
    }

    private static TranslationResult BuildRuleBasedTranslation(string sql)
    {
        // Each clause pattern below runs on its own against the whole text, so the steps always
        // follow this fixed clause order and not the order in which clauses appear in the SQL.
        var steps = new List<string>();
        var sb = new StringBuilder();

        // SELECT 절 파악
        var selectMatch = Regex.Match(sql, @"SELECT\s+(.*?)\s+FROM", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (selectMatch.Success)
        {
            var cols = selectMatch.Groups[1].Value.Trim();
            // Only a column list that is exactly '*' after trimming becomes the all-columns
            // phrase. A list such as 'e.*' is shown as written.
            var colsFmt = cols == "*" ? "모든 컬럼" : cols;
            var step = $"SELECT 절: 다음 컬럼들을 조회합니다: {colsFmt}";
            steps.Add(step);
            sb.AppendLine(step);
        }

        // FROM 절
        var fromMatch = Regex.Match(sql, @"FROM\s+([\w\.\""]+(?:\s+\w+)?)", RegexOptions.IgnoreCase);
        // The pattern takes one table name plus at most one following word as an alias. For 'FROM
        // emp e, dept d' the step shows only 'emp e'.
        if (fromMatch.Success)
        {
            var tables = fromMatch.Groups[1].Value.Trim();
            var step = $"FROM 절: 대상 테이블: {tables}";
            steps.Add(step);
            sb.AppendLine(step);
        }

        // JOIN 절
        var joinRegex = new Regex(@"((?:INNER|LEFT|RIGHT|FULL|CROSS)?\s*(?:OUTER\s+)?JOIN)\s+([\w\.\""]+)", RegexOptions.IgnoreCase);
        // Each JOIN occurrence gives its own step. 'LEFT OUTER JOIN dept' yields 'LEFT OUTER
        // JOIN으로 dept 테이블 연결', and a plain 'JOIN x' yields 'JOIN으로 x 테이블 연결'.
        foreach (Match m in joinRegex.Matches(sql))
        {
            var joinType = m.Groups[1].Value.Trim().ToUpperInvariant();
            var joinedTable = m.Groups[2].Value.Trim();
            var step = $"{joinType}으로 {joinedTable} 테이블 연결";
            steps.Add(step);
            sb.AppendLine(step);
        }

        // WHERE 절
        var whereMatch = Regex.Match(sql, @"WHERE\s+(.+?)(?:GROUP\s+BY|ORDER\s+BY|HAVING|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // The condition runs lazily up to the first GROUP BY, ORDER BY or HAVING, or else to the
        // end of the text, so a trailing semicolon stays in the condition.
        if (whereMatch.Success)
        {
            var cond = whereMatch.Groups[1].Value.Trim();
            var step = $"WHERE 절: 필터 조건: {cond}";
            steps.Add(step);
            sb.AppendLine(step);
        }

        // GROUP BY 절
        var groupMatch = Regex.Match(sql, @"GROUP\s+BY\s+(.+?)(?:HAVING|ORDER\s+BY|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (groupMatch.Success)
        {
            var groupCols = groupMatch.Groups[1].Value.Trim();
            var step = $"GROUP BY 절: {groupCols} 기준 그룹화";
            steps.Add(step);
            sb.AppendLine(step);
        }

        // ORDER BY 절
        var orderMatch = Regex.Match(sql, @"ORDER\s+BY\s+(.+?)(?:;|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // ORDER BY is the only clause that stops at a semicolon, so 'ORDER BY 1;' gives '1'.
        if (orderMatch.Success)
        {
            var orderCols = orderMatch.Groups[1].Value.Trim();
            var step = $"ORDER BY 절: {orderCols} 기준 정렬";
            steps.Add(step);
            sb.AppendLine(step);
        }

        // When no clause matches, steps stays empty and the explanation is the parse-failure
        // message alone.
        if (steps.Count == 0)
            sb.AppendLine("SQL 절을 파싱할 수 없습니다. SQL을 확인해주세요.");

        return new TranslationResult(sql, sb.ToString().Trim(), steps);
    }
}

using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;

namespace MelraFen.Core.Services;

/// <summary>
/// SQL 및 실행 계획을 분석하여 튜닝 제안을 생성합니다.
/// 현재 버전은 EXPLAIN PLAN과 정적 패턴 분석에 기반합니다.
/// </summary>
public class AIOptimizationService : IAIOptimizationService
{
    /// <summary>SQL에 대한 튜닝 제안 목록을 반환합니다.</summary>
    public async Task<OptimizationResult> SuggestAsync(string sql, IOracleSession session, CancellationToken ct = default)
    {
        var suggestions = new List<OptimizationSuggestion>();
        string? planSummary = null;

        // 1. EXPLAIN PLAN으로 실행 계획 수집
        try
        {
            // EXPLAIN PLAN writes rows into PLAN_TABLE. The next query reads them back through
            // DBMS_XPLAN.DISPLAY, so the two calls must stay in this order.
            await session.ExecuteAsync($"EXPLAIN PLAN FOR {sql}", ct);
            var planResult = await session.ExecuteAsync(
                "SELECT PLAN_TABLE_OUTPUT FROM TABLE(DBMS_XPLAN.DISPLAY('PLAN_TABLE',NULL,'BASIC +COST'))", ct);
            if (planResult.Data != null && planResult.Data.Rows.Count > 0)
            {
                var sb = new StringBuilder();
                var count = 0;
                foreach (DataRow row in planResult.Data.Rows)
                {
                    // Only the first 20 plan lines are kept. The full-scan and Cost searches below
                    // see just those lines.
                    if (count >= 20) break;
                    sb.AppendLine(row[0]?.ToString() ?? "");
                    count++;
                }
                planSummary = sb.ToString().TrimEnd();

                // 실행 계획에서 FULL TABLE SCAN 감지 시 WHERE 절의 첫 컬럼으로 인덱스 제안
                var fullScanMatches = Regex.Matches(planSummary,
                    @"TABLE ACCESS\s+FULL\s*\|?\s*(?:OF\s+)?['""]?([\w\$#]+)['""]?",
                    RegexOptions.IgnoreCase);
                foreach (Match fsMatch in fullScanMatches)
                {
                    var tableName = fsMatch.Groups[1].Value;
                    // The column is taken from the first comparison after the first WHERE. Every
                    // full-scanned table gets that same column, or "COL" if none is found.
                    var colMatch = Regex.Match(sql,
                        @"WHERE\s+(?:[\w\.\""]+\.)?([A-Za-z_]\w*)\s*[=<>]",
                        RegexOptions.IgnoreCase);
                    var colName = colMatch.Success ? colMatch.Groups[1].Value : "COL";

                    // Quoted identifiers are case-sensitive in Oracle. Names are uppercased before
                    // quoting: orders and cust_id give CREATE INDEX IX_ORDERS_CUST_ID ON
                    // "ORDERS"("CUST_ID").
                    var safeTableName = tableName.ToUpperInvariant();
                    var safeColName = colName.ToUpperInvariant();
                    suggestions.Add(new OptimizationSuggestion(
                        SuggestionKind.CreateIndex,
                        tableName,
                        $"FULL TABLE SCAN 감지 - {tableName} 테이블에 인덱스 없음",
                        $"CREATE INDEX IX_{safeTableName}_{safeColName} ON \"{safeTableName}\"(\"{safeColName}\")"));
                }

                // COST 기반 통계 정보 갱신 제안
                var costMatch = Regex.Match(planSummary, @"\|\s*(\d+)([KMG]?)\s*\(\d+\)\s*\|", RegexOptions.IgnoreCase);
                // Only the first Cost value is read. A cost of 10000 adds nothing, and 10001 adds
                // a GatherStats suggestion. The plan shows costs over 99999 with K, M or G.
                if (costMatch.Success && long.TryParse(costMatch.Groups[1].Value, out var cost)
                    && (cost *= costMatch.Groups[2].Value.ToUpperInvariant() switch { "K" => 1000, "M" => 1000000, "G" => 1000000000, _ => 1 }) > 10000)
                {
                    suggestions.Add(new OptimizationSuggestion(
                        SuggestionKind.GatherStats,
                        "통계정보",
                        $"실행 계획 COST={cost} - 통계 정보 갱신 필요",
                        "EXEC DBMS_STATS.GATHER_SCHEMA_STATS(USER, CASCADE => TRUE)"));
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in the plan stage becomes the summary text. Suggestions added before the
            // failure are kept, and the static checks below still run.
            planSummary = $"실행 계획 수집 실패: {ex.Message}";
        }

        // 2. 정적 패턴 기반 제안 (DB 연결 없이도 동작)

        // SELECT * 경고
        if (Regex.IsMatch(sql, @"\bSELECT\s+\*", RegexOptions.IgnoreCase))
        {
            suggestions.Add(new OptimizationSuggestion(
                SuggestionKind.RewriteQuery,
                "SELECT 절",
                "SELECT * 사용 - 불필요한 컬럼 전송으로 성능 저하 가능",
                "-- SELECT * 대신 필요한 컬럼만 명시하세요\n-- 예: SELECT col1, col2, col3 FROM ..."));
        }

        // 선행 % 와일드카드 LIKE 경고
        if (Regex.IsMatch(sql, @"\bLIKE\s+'%[^']+'\s*", RegexOptions.IgnoreCase))
        {
            // At least one non-quote character must follow %, so LIKE '%' alone does not match.
            suggestions.Add(new OptimizationSuggestion(
                SuggestionKind.AddHint,
                "WHERE 절 LIKE",
                "선행 % 와일드카드 사용 - 인덱스 스캔 불가",
                "-- INDEX_FFS 힌트 또는 Oracle Text 사용을 고려하세요\n-- 예: SELECT /*+ INDEX_FFS(t) */ ..."));
        }

        // planSummary stays null when the plan query returns no rows.
        return new OptimizationResult(sql, planSummary, suggestions);
    }
}

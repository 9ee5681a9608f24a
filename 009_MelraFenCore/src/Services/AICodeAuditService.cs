/*
 * Scans SQL text with regular expressions only, with no database call, and adds one finding for
 * each rule that fires. The rules run in a fixed order: missing WHERE on DELETE or UPDATE, DROP,
 * SELECT *, a function call after WHERE, three or more ORs, lowercase keywords, and no trailing
 * semicolon. Each check looks at the whole text, so a WHERE anywhere, such as inside a subquery,
 * suppresses both missing-WHERE findings. The findings and the input SQL are returned in an
 * already completed Task.
 */
using System.Text.RegularExpressions;
using MelraFen.Core.Connection;
using MelraFen.Core.Models;

namespace MelraFen.Core.Services;

/// <summary>
/// SQL 코드의 보안/성능/스타일 위험을 정적 패턴으로 감지합니다.
/// DB 연결 없이 동작합니다.
/// </summary>
public class AICodeAuditService : IAICodeAuditService
{
    /// <summary>SQL을 분석하여 발견된 항목 목록을 반환합니다.</summary>
    public Task<AuditResult> AuditAsync(string sql, CancellationToken ct = default)
    {
        var findings = new List<AuditFinding>();

        // 1. WHERE 없는 DELETE/UPDATE 감지 (보안 경고)
        if (Regex.IsMatch(sql, @"\bDELETE\s+FROM\b", RegexOptions.IgnoreCase) &&
            !Regex.IsMatch(sql, @"\bWHERE\b", RegexOptions.IgnoreCase))
        {
            findings.Add(new AuditFinding(AuditSeverity.Critical, "보안-C001",
                "WHERE 절 누락 - 전체 행 영향 위험 (DELETE)", "DELETE 문에 반드시 WHERE 조건을 추가하세요."));
        }

        // This check matches the bare word UPDATE anywhere, while the DELETE check needs FROM
        // after it. Both checks report the same category code.
        if (Regex.IsMatch(sql, @"\bUPDATE\b", RegexOptions.IgnoreCase) &&
            !Regex.IsMatch(sql, @"\bWHERE\b", RegexOptions.IgnoreCase))
        {
            findings.Add(new AuditFinding(AuditSeverity.Critical, "보안-C001",
                "WHERE 절 누락 - 전체 행 영향 위험 (UPDATE)", "UPDATE 문에 반드시 WHERE 조건을 추가하세요."));
        }

        // 2. DROP TABLE 경고
        if (Regex.IsMatch(sql, @"\bDROP\s+(TABLE|VIEW|INDEX)\b", RegexOptions.IgnoreCase))
        {
            findings.Add(new AuditFinding(AuditSeverity.Critical, "보안-C002",
                "DDL DROP 감지", "DROP 문은 되돌릴 수 없습니다. 실행 전 반드시 백업 여부를 확인하세요."));
        }

        // 3. SELECT * 감지 (성능 경고)
        if (Regex.IsMatch(sql, @"\bSELECT\s+\*", RegexOptions.IgnoreCase))
        {
            findings.Add(new AuditFinding(AuditSeverity.Warning, "성능-W001",
                "SELECT * 사용 감지", "SELECT * 대신 필요한 컬럼을 명시하면 성능과 가독성이 향상됩니다."));
        }

        // 4. 함수 기반 인덱스 방해 패턴 (WHERE col = TO_CHAR(...) 형태)
        if (Regex.IsMatch(sql,
            @"\bWHERE\b.*\b(TO_CHAR|TO_DATE|UPPER|LOWER|TRIM|NVL|SUBSTR|TRUNC)\s*\(",
            RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            // Singleline lets .* cross newlines, so a function on a later line after WHERE still
            // matches. It also fires when the function wraps the value side, as in col =
            // TO_DATE(...).
            findings.Add(new AuditFinding(AuditSeverity.Warning, "성능-W002",
                "WHERE 절에 함수 사용 - 인덱스 무력화 가능",
                "컬럼에 함수를 적용하면 인덱스를 사용할 수 없습니다. 함수 기반 인덱스(FBI) 또는 조건 재작성을 고려하세요."));
        }

        // 5. OR 조건 과다 (성능 경고)
        var orCount = Regex.Matches(sql, @"\bOR\b", RegexOptions.IgnoreCase).Count;
        // Matching ignores case, so "a OR b or c OR d" counts 3 and fires, while two ORs do not.
        if (orCount >= 3)
        {
            findings.Add(new AuditFinding(AuditSeverity.Warning, "성능-W003",
                $"OR 조건 {orCount}개 사용 감지",
                "OR 조건이 많으면 인덱스를 타지 못할 수 있습니다. UNION ALL 또는 IN 절 사용을 고려하세요."));
        }

        // 6. 소문자 키워드 혼용 스타일 경고
        var lowercaseKeywords = @"\b(select|from|where|join|on|group\s+by|order\s+by|having|insert|update|delete|and|or|not|in|exists|union|intersect|minus)\b";
        // No IgnoreCase here, so only all-lowercase keywords match. One "and" fires, but "Select"
        // does not.
        if (Regex.IsMatch(sql, lowercaseKeywords))
        {
            findings.Add(new AuditFinding(AuditSeverity.Info, "스타일-I001",
                "소문자 SQL 키워드 감지", "SQL 키워드(SELECT, FROM, WHERE 등)는 대문자로 작성하는 것이 관례입니다."));
        }

        // 7. 트레일링 세미콜론 확인
        if (!sql.TrimEnd().EndsWith(';'))
        {
            // Trailing whitespace is trimmed first, so "SELECT 1;  \n" passes, while an empty
            // string fires.
            findings.Add(new AuditFinding(AuditSeverity.Info, "스타일-I002",
                "문장 종료 세미콜론 없음", "SQL 문장 끝에 세미콜론(;)을 추가하는 것을 권장합니다."));
        }

        return Task.FromResult(new AuditResult(sql, findings));
    }
}

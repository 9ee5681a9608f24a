/*
 * Runs a fixed set of regular-expression lint rules over PL/SQL source read from ALL_SOURCE,
 * either for one object or for every package, package body, procedure, function and trigger of an
 * owner. Both entry points go through GetSourceLinesAsync, which validates the identifiers and
 * loads the rows ordered by LINE. They then call ApplyRules, which joins the rows into one text,
 * runs every rule over it and maps each match back to a line. Issues come out grouped by rule in
 * table order, then by position in the text.
 */
using System.Text.RegularExpressions;
using MelraFen.Core.Security;

namespace MelraFen.Core.Services;

using System.Data;
using MelraFen.Core.Connection;

public class LintScopeService : ILintScopeService
{
    // ── PL/SQL 규칙 셋 ─────────────────────────────────────────
    private static readonly (string Code, string Pattern, LintSeverity Severity, string Message)[] _rules =
    [
        ("LINT001", @"EXCEPTION\s+WHEN\s+OTHERS\s+THEN\s*\n?\s*(NULL|null)\s*;",
         LintSeverity.Warning, "WHEN OTHERS THEN NULL — 예외 무시 위험"),

        ("LINT002", @"\bGOTO\b",
         LintSeverity.Warning, "GOTO 사용 — 가독성 저하"),

        ("LINT003", @"'[^']{20,}'",
         LintSeverity.Info, "하드코딩 리터럴 문자열 — 상수 분리 권장"),

        ("LINT004", @"\bDBMS_OUTPUT\.PUT_LINE\b",
         LintSeverity.Info, "DBMS_OUTPUT.PUT_LINE — 프로덕션 코드에서 제거 권장"),

        ("LINT005", @"EXCEPTION\s+WHEN\s+OTHERS",
         LintSeverity.Info, "WHEN OTHERS 광범위 예외 처리 — 구체적 예외 처리 권장"),
    ];

    /// <summary>
    /// 소스를 정적으로 분석하여 LintIssue 목록을 반환합니다.
    /// 동적 SQL(EXECUTE IMMEDIATE 문맥)은 SQL Lint(DRV-)와 겹치므로 여기선 다루지 않습니다.
    /// </summary>
    public async Task<IReadOnlyList<LintIssue>> AnalyzeObjectAsync(
        string owner, string name, string objectType, IOracleSession session,
        CancellationToken ct = default)
    {
        // ALL_SOURCE에서 소스 텍스트 수집
        var lines = await GetSourceLinesAsync(session, owner, name, objectType, ct);
        return ApplyRules(owner, name, objectType, lines);
    }

    /// <summary>
    /// Lists the owner's PL/SQL objects, then lints each in turn with its own ALL_SOURCE query, so
    /// the number of queries grows with the number of objects.
    /// </summary>
    public async Task<IReadOnlyList<LintIssue>> AnalyzeSchemaAsync(
        string owner, IOracleSession session, CancellationToken ct = default)
    {
        // owner는 바인드 파라미터로만 전달되지만, 호출자가 무엇을 넘기든 방어적으로 형식을 검증한다.
        SqlIdentifierGuard.ValidateQualified(owner, maxLength: 128);
        DataTable objectsResult = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(
                "SELECT OBJECT_NAME, OBJECT_TYPE FROM ALL_OBJECTS WHERE OWNER = :owner AND OBJECT_TYPE IN ('PACKAGE','PACKAGE BODY','PROCEDURE','FUNCTION','TRIGGER') ORDER BY OBJECT_TYPE, OBJECT_NAME",
                new Dictionary<string, object?> { ["owner"] = owner.ToUpper() }, ct),
            $"{owner} 스키마의 PL/SQL 오브젝트 목록(ALL_OBJECTS)");

        var allIssues = new List<LintIssue>();
        foreach (DataRow row in objectsResult.Rows)
        {
            // Cancellation is checked before each object's source query, so a stop request ends
            // the loop between objects.
            ct.ThrowIfCancellationRequested();
            string name = row["OBJECT_NAME"]?.ToString() ?? "";
            string type = row["OBJECT_TYPE"]?.ToString() ?? "";
            var lines = await GetSourceLinesAsync(session, owner, name, type, ct);
            allIssues.AddRange(ApplyRules(owner, name, type, lines));
        }
        return allIssues.AsReadOnly();
    }

    private static async Task<List<(int Line, string Text)>> GetSourceLinesAsync(
        IOracleSession session, string owner, string name, string type,
        CancellationToken ct)
    {
        // 오브젝트 이름/타입 인자도 방어적으로 동일하게 검증한다.
        SqlIdentifierGuard.ValidateQualified(owner, maxLength: 128);
        SqlIdentifierGuard.ValidateQualified(name, maxLength: 128);
        // Object types such as PACKAGE BODY contain a space, so the space becomes an underscore
        // only for this format check; the query still binds the original type.
        SqlIdentifierGuard.ValidateQualified(type.Replace(' ', '_'), maxLength: 128);

        DataTable result = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(
                "SELECT LINE, TEXT FROM ALL_SOURCE WHERE OWNER = :owner AND NAME = :name AND TYPE = :type ORDER BY LINE",
                new Dictionary<string, object?>
                {
                    ["owner"] = owner.ToUpper(),
                    ["name"] = name.ToUpper(),
                    ["type"] = type.ToUpper()
                }, ct),
            $"{owner}.{name} 소스(ALL_SOURCE)");
        // A LINE value that does not parse as an integer becomes 0.
        return result.Rows.Cast<DataRow>()
            .Select(r => (int.TryParse(r["LINE"]?.ToString(), out int l) ? l : 0,
                          r["TEXT"]?.ToString() ?? ""))
            .ToList();
    }

    private static IReadOnlyList<LintIssue> ApplyRules(
        string owner, string name, string type, List<(int Line, string Text)> lines)
    {
        var issues = new List<LintIssue>();
        // Trailing CR/LF is trimmed from each row before joining with a single \n, so the joined
        // text holds one newline between consecutive rows and newline counts map to row positions.
        string combined = string.Join("\n", lines.Select(l => l.Text.TrimEnd('\r', '\n')));

        foreach (var (code, pattern, severity, message) in _rules)
        {
            foreach (Match m in Regex.Matches(combined, pattern,
                RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                // 해당 위치가 몇 번째 줄인지 계산
                int offset = combined[..m.Index].Count(c => c == '\n') + 1;
                issues.Add(new LintIssue(name, type, owner, offset, severity, code, message));
            }
        }
        return issues.AsReadOnly();
    }
}

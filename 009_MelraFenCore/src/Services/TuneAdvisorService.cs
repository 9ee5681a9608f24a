/*
 * Runs Oracle's SQL Tuning Advisor through DBMS_SQLTUNE on a given session and turns its text
 * report into a list of findings. AnalyzeAsync creates and executes a task named from the current
 * local time. It then reads the report through a bind variable and drops the task in a finally
 * block, whatever the report query did. ParseFindings groups the report lines under each line that
 * starts with FINDING.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public class TuneAdvisorService : ITuneAdvisorService
{
    public async Task<TuneResult> AnalyzeAsync(string sql, IOracleSession session, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sql)) throw new ArgumentException("SQL이 비어 있습니다.");

        // 'TUNE_' plus 14 digits is 19 characters, which fits the VARCHAR2(50) variable declared
        // below.
        var taskName = $"TUNE_{DateTime.Now:yyyyMMddHHmmss}";

        // SQL 본문과 작업명은 작은따옴표를 두 번 써서 PL/SQL 문자열 리터럴 안에 넣는다.
        var escapedSql  = sql.Replace("'", "''");
        var safeTask    = taskName.Replace("'", "''");

        // PL/SQL 튜닝 태스크 생성 및 실행
        var createBlock = $"DECLARE v_name VARCHAR2(50) := '{safeTask}'; BEGIN " +
                          $"DBMS_SQLTUNE.CREATE_TUNING_TASK(sql_text=>'{escapedSql}', task_name=>v_name); " +
                          $"DBMS_SQLTUNE.EXECUTE_TUNING_TASK(task_name=>v_name); END;";

        // Create and execute run in one anonymous block, so a failure in either one comes back as
        // a single unsuccessful result. That failure throws here before any report is read.
        var (result, _) = await session.ExecutePlSqlAsync(createBlock, ct);
        if (!result.IsSuccess)
            throw new InvalidOperationException($"DBMS_SQLTUNE 실행 실패 (DBA 권한 필요): {result.ErrorMessage}");

        // 리포트 조회 — 작업명은 바인드 변수로 전달한다.
        var report = string.Empty;
        try
        {
            var parameters = new Dictionary<string, object?>
            {
                ["taskName"] = taskName
            };
            var reportResult = await session.ExecuteAsync(
                "SELECT DBMS_SQLTUNE.REPORT_TUNING_TASK(:taskName) RPT FROM DUAL",
                parameters,
                ct);

            // Only the RPT column of the first row is read. With no rows or a failed query the
            // report stays empty, and ParseFindings then returns an empty list.
            if (reportResult.IsSuccess && reportResult.Data?.Rows.Count > 0)
                report = reportResult.Data.Rows[0]["RPT"]?.ToString() ?? "";
        }
        finally
        {
            // 리포트 조회 성공/실패 여부와 무관하게 항상 태스크 삭제 (리소스 누수 방지)
            try { await session.ExecutePlSqlAsync($"BEGIN DBMS_SQLTUNE.DROP_TUNING_TASK('{safeTask}'); END;", ct); }
            catch { /* 태스크 삭제 실패는 무시 */ }
        }

        var findings = ParseFindings(report);
        return new TuneResult(taskName, report, findings);
    }

    private static IReadOnlyList<TuneFinding> ParseFindings(string report)
    {
        if (string.IsNullOrEmpty(report)) return Array.Empty<TuneFinding>();

        var findings = new List<TuneFinding>();
        var lines = report.Split('\n');
        string? currentType = null;
        var currentBody = new List<string>();

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            // A header is any line that starts with FINDING after trimming. Text before the first
            // header is discarded because currentType is still null.
            if (line.Contains("FINDING") && line.TrimStart().StartsWith("FINDING"))
            {
                // A header with no body lines before the next header is dropped instead of being
                // recorded with empty text.
                if (currentType != null && currentBody.Count > 0)
                    findings.Add(new TuneFinding(currentType, string.Join(" ", currentBody).Trim(), null));
                currentType = line.Trim();
                currentBody.Clear();
            }
            else if (currentType != null && !string.IsNullOrWhiteSpace(line))
            {
                currentBody.Add(line.Trim());
            }
        }

        if (currentType != null && currentBody.Count > 0)
            findings.Add(new TuneFinding(currentType, string.Join(" ", currentBody).Trim(), null));

        // When the report has text but no FINDING header with a body, one INFO entry is added so
        // callers still get a non-empty list.
        if (findings.Count == 0 && !string.IsNullOrEmpty(report))
            findings.Add(new TuneFinding("INFO", "특이 사항 없음 — 리포트를 확인하세요.", null));

        return findings.AsReadOnly();
    }
}

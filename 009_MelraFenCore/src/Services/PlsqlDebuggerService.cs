/*
 * Instruments PL/SQL source with DBMS_OUTPUT.PUT_LINE markers, runs blocks inside an
 * output-enabling wrapper and reads marker lines back from ALL_SOURCE. InsertDebugOutput and
 * GenerateInstrumentedCode only rewrite strings. RunWithDebugAsync and GetBreakpointsAsync use the
 * session passed to each call rather than the one given to the constructor. Output from a run is
 * split into lines and scanned for the wrapper's [ERROR] and [TRACE] prefixes.
 */
namespace MelraFen.Core.Services;

using System.Text.RegularExpressions;
using MelraFen.Core.Connection;

// DBMS_OUTPUT 기반 중단점/단계 실행
public class PlsqlDebuggerService(IOracleSession session) : IPlsqlDebuggerService
{
    private readonly IOracleSession _session = session;

    // 중단점에 해당하는 라인에 DBMS_OUTPUT.PUT_LINE 삽입
    public string InsertDebugOutput(string source, IReadOnlyList<int> breakpointLines)
    {
        // The marker for breakpoint n is inserted at index n, which puts it right after one-based
        // line n: with three lines and breakpoint 2 it becomes the new third line. Out-of-range
        // numbers, zero included, are skipped, and a repeated number yields repeated markers.
        var lines = source.Split('\n').ToList();
        // 역 순서로 삽입해야 라인 번호가 틀어지지 않음
        foreach (var lineNum in breakpointLines.OrderByDescending(l => l))
        {
            if (lineNum > 0 && lineNum <= lines.Count)
                lines.Insert(lineNum, $"  DBMS_OUTPUT.PUT_LINE('[DEBUG L{lineNum}] ' || SYSTIMESTAMP);");
        }
        return string.Join('\n', lines);
    }

    // PL/SQL 블록 실행 + DBMS_OUTPUT 수집
    public async Task<DebugRunResult> RunWithDebugAsync(
        string plsql, IOracleSession session, CancellationToken ct = default)
    {
        const string enableBlock = """
            DECLARE
              v_error_stack    VARCHAR2(4000);
              v_error_backtrace VARCHAR2(4000);
            BEGIN
              DBMS_OUTPUT.ENABLE(1000000);
              BEGIN
                {0}
              EXCEPTION
                WHEN OTHERS THEN
                  v_error_stack     := DBMS_UTILITY.FORMAT_ERROR_STACK;
                  v_error_backtrace := DBMS_UTILITY.FORMAT_ERROR_BACKTRACE;
                  DBMS_OUTPUT.PUT_LINE('[ERROR] ' || v_error_stack);
                  DBMS_OUTPUT.PUT_LINE('[TRACE] ' || v_error_backtrace);
                  RAISE;
              END;
            END;
            """;

        // The caller's block lands in the inner BEGIN, so a failure prints its error stack and
        // backtrace before RAISE re-raises it.
        var wrappedPlsql = "\n" + string.Format(enableBlock, plsql);
        var (result, rawOutput) = await session.ExecutePlSqlAsync(wrappedPlsql, ct);

        // Empty lines are dropped and a trailing carriage return is cut, so CRLF output still
        // matches the prefixes below.
        var outputLines = rawOutput
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.TrimEnd('\r'))
            .ToList()
            .AsReadOnly();

        // Only the first [ERROR] and [TRACE] lines are used, [7..] skips the seven-character
        // prefix, and a missing line leaves null.
        var errorLine  = outputLines.FirstOrDefault(l => l.StartsWith("[ERROR]"))?[7..].Trim();
        var traceLine  = outputLines.FirstOrDefault(l => l.StartsWith("[TRACE]"))?[7..].Trim();

        return new DebugRunResult(result.IsSuccess, errorLine, traceLine, rawOutput, outputLines);
    }

    // 소스 내 [DEBUG 계측 라인 탐지
    public async Task<IReadOnlyList<DebugBreakpoint>> GetBreakpointsAsync(
        string objectName, IOracleSession session, CancellationToken ct = default)
    {
        var lines = QueryFailureGuard.RequireTable(await session.ExecuteAsync(
            "SELECT LINE, TEXT FROM ALL_SOURCE WHERE NAME = :objectName AND TEXT LIKE '%[DEBUG%' ORDER BY LINE",
            new Dictionary<string, object> { ["objectName"] = objectName.ToUpper() }, ct), $"{objectName} 의 디버그 지점(ALL_SOURCE)");

        // Yields one breakpoint per ALL_SOURCE line containing [DEBUG, which is how compiled
        // markers from InsertDebugOutput are found; a LINE that does not parse becomes 0.
        return lines.Rows.Cast<System.Data.DataRow>().Select(r => new DebugBreakpoint(
            objectName,
            int.TryParse(r["LINE"]?.ToString(), out var ln) ? ln : 0,
            true,
            null)).ToList().AsReadOnly();
    }

    // 계측된 코드 문자열 생성
    public string GenerateInstrumentedCode(string source, string objectName)
    {
        var sb = new System.Text.StringBuilder();
        var srcLines = source.Split('\n');
        sb.AppendLine($"-- [코드탐정] 계측 코드: {objectName}");
        for (int i = 0; i < srcLines.Length; i++)
        {
            sb.AppendLine(srcLines[i]);
            // Trim also strips a trailing carriage return, so BEGIN lines from CRLF source still
            // match.
            var trimmed = srcLines[i].Trim();
            // Only lines that hold nothing but BEGIN get a marker. The reported line is
            // one-based and counts only the source lines, not the header or earlier markers.
            if (Regex.IsMatch(trimmed, @"^BEGIN\s*$", RegexOptions.IgnoreCase))
                sb.AppendLine($"  DBMS_OUTPUT.PUT_LINE('[탐정] {objectName} L{i + 1} 진입 ' || TO_CHAR(SYSTIMESTAMP,'HH24:MI:SS.FF3'));");
        }
        return sb.ToString();
    }
}

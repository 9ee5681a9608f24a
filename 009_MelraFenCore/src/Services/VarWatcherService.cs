/*
 * Instruments PL/SQL so that assignments to watched variables print [VAR:name]=value lines, then
 * runs it through the debugger service. A separate method parses those lines back into a snapshot.
 * RunAndWatchAsync chains instrumenting and running, but it leaves the parsing to
 * ExtractSnapshotFromOutputAsync.
 */
namespace MelraFen.Core.Services;

using System.Text.RegularExpressions;
using MelraFen.Core.Connection;

// 로컬 변수 읽기 전용 감시 — 변수 값은 수정하지 않음
public class VarWatcherService(IPlsqlDebuggerService debugger) : IVarWatcherService
{
    private readonly IPlsqlDebuggerService _debugger = debugger;

    // 감시할 변수를 PL/SQL 블록에 DBMS_OUTPUT.PUT_LINE 으로 삽입
    public string InjectVariableCapture(string plsql, IReadOnlyList<string> varNames)
    {
        // An empty list returns the input unchanged.
        if (!varNames.Any()) return plsql;
        var sb = new System.Text.StringBuilder(plsql);
        foreach (var varName in varNames)
        {
            // For v_cnt, each v_cnt := v_cnt + 1; is followed by a PUT_LINE of TO_CHAR(v_cnt). The
            // text is rebuilt for each variable, so later patterns also see earlier insertions.
            var snapshot = $"\n  DBMS_OUTPUT.PUT_LINE('[VAR:{varName}]=' || TO_CHAR({varName}));";
            // := 대입 직후에 캡처 삽입
            sb = new System.Text.StringBuilder(Regex.Replace(sb.ToString(),
                @"(" + Regex.Escape(varName) + @"\s*:=\s*[^;]+;)",
                "$1" + snapshot,
                RegexOptions.IgnoreCase));
        }
        return sb.ToString();
    }

    // DBMS_OUTPUT 캡처에서 변수 스냅샷 추출
    public Task<VarSnapshot> ExtractSnapshotFromOutputAsync(
        string dbmsOutput, IReadOnlyList<string> watchedVars, CancellationToken ct = default)
    {
        var watchVars = new List<WatchVariable>();
        var lines = dbmsOutput.Split('\n');
        foreach (var varName in watchedVars)
        {
            string? val = null;
            foreach (var line in lines)
            {
                var prefix = $"[VAR:{varName}]=";
                // The loop keeps overwriting, so the last printed value wins, and a variable that
                // was never printed stays null.
                if (line.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    val = line.TrimStart()[prefix.Length..].TrimEnd('\r');
            }
            watchVars.Add(new WatchVariable(varName, "ANY", val, DateTime.Now));
        }
        return Task.FromResult(new VarSnapshot(DateTime.Now, watchVars.AsReadOnly()));
    }

    // 변수 감시 실행: 캡처 삽입 → 실행 → 결과 반환
    public async Task<DebugRunResult> RunAndWatchAsync(
        string plsql, IReadOnlyList<string> varNames, IOracleSession session, CancellationToken ct = default)
    {
        var instrumented = InjectVariableCapture(plsql, varNames);
        return await _debugger.RunWithDebugAsync(instrumented, session, ct);
    }
}

/*
 * Reads routine parameters from ALL_ARGUMENTS and runs a stored routine as an anonymous PL/SQL
 * block built from name/value strings, returning the DBMS_OUTPUT the session collects. Every call
 * goes through the constructor's session. ExecuteAsync validates identifiers first and turns any
 * exception into a failed ProcExecResult.
 */
namespace MelraFen.Core.Services;

using System.Globalization;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

// 저장 프로시저·함수·패키지 실행 + 파라미터 조회 + DBMS_OUTPUT 캡처
public class ProcedureExecutionService(IOracleSession session) : IProcedureExecutionService
{
    private readonly IOracleSession _session = session;

    // 파라미터 정보 조회 — DataTable 이 비어있으면 빈 목록
    public async Task<IReadOnlyList<ProcParam>> GetParamsAsync(
        string objectName, string objectType = "PROCEDURE", CancellationToken ct = default)
    {
        var dt = QueryFailureGuard.RequireTable(await _session.ExecuteAsync("""
            SELECT ARGUMENT_NAME, DATA_TYPE, IN_OUT, POSITION, DEFAULT_VALUE
            FROM ALL_ARGUMENTS
            WHERE OBJECT_NAME = UPPER(:name) ORDER BY POSITION
            """, new Dictionary<string, object> { ["name"] = objectName }, ct), $"{objectName} 파라미터 목록(ALL_ARGUMENTS)");
        // Rows without an argument name, such as a function's return value, are dropped, and an
        // unparsable POSITION becomes 0. Any IN_OUT value other than IN/OUT or OUT, null included,
        // maps to In.
        return dt.Rows.Cast<System.Data.DataRow>()
            .Where(r => !string.IsNullOrEmpty(r["ARGUMENT_NAME"]?.ToString()))
            .Select(r => new ProcParam(
                r["ARGUMENT_NAME"]?.ToString() ?? "",
                r["DATA_TYPE"]?.ToString() ?? "",
                ParseDirection(r["IN_OUT"]?.ToString()),
                int.TryParse(r["POSITION"]?.ToString(), out var pos) ? pos : 0,
                r["DEFAULT_VALUE"]?.ToString())).ToList().AsReadOnly();
    }

    // 프로시저 실행 + DBMS_OUTPUT 캡처
    public async Task<ProcExecResult> ExecuteAsync(
        string objectName, Dictionary<string, string> inValues, CancellationToken ct = default)
    {
        try
        {
            // The routine name and each key are validated inside the try, so a rejected identifier
            // also comes back as a failed result instead of being thrown.
            SqlIdentifierGuard.ValidateQualified(objectName);
            foreach (var key in inValues.Keys)
                SqlIdentifierGuard.ValidateQualified(key);
            // 파라미터 바인딩을 간단한 PL/SQL 블록으로 생성
            var paramList = string.Join(", ", inValues.Select(kv => $"{kv.Key} => {FormatValue(kv.Value)}"));
            // Named notation is used: {P_ID: 42, P_NAME: O'Neil} gives BEGIN HR.ADD_EMP(P_ID =>
            // 42, P_NAME => 'O''Neil'); END;. FormatValue leaves invariant-culture numbers bare
            // and quotes everything else, so 3,14 is quoted. An empty dictionary gives a call
            // without parentheses.
            var plsql = string.IsNullOrEmpty(paramList) ? $"BEGIN {objectName}; END;" : $"BEGIN {objectName}({paramList}); END;";
            var (result, output) = await _session.ExecutePlSqlAsync(plsql, ct);
            // The captured output is returned under the single key DBMS_OUTPUT, and the error
            // message is set only when the block failed.
            return new ProcExecResult(result.IsSuccess, new Dictionary<string, string> { ["DBMS_OUTPUT"] = output ?? "" }, result.IsSuccess ? null : result.ErrorMessage);
        }
        catch (Exception ex) { return new ProcExecResult(false, new Dictionary<string, string>(), ex.Message); }
    }

    // 현재 DBMS_OUTPUT 버퍼 수집 (래퍼 구현)
    public async Task<string> GetDbmsOutputAsync(CancellationToken ct = default)
    {
        // An empty block is run only so the session's output capture returns what is already
        // buffered.
        var (_, output) = await _session.ExecutePlSqlAsync("BEGIN NULL; END;", ct);
        return output ?? "";
    }

    // DBMS_OUTPUT 활성화
    public async Task EnableDbmsOutputAsync(int bufferSize = 100000, CancellationToken ct = default)
        => await _session.ExecutePlSqlAsync($"BEGIN DBMS_OUTPUT.ENABLE({bufferSize}); END;", ct);

    // IN/OUT 값 파싱 → ParamDirection 으로 변환
    private static ParamDirection ParseDirection(string? inOut) => inOut switch
    {
        "IN/OUT" => ParamDirection.InOut, // 양방향 파라미터
        "OUT" => ParamDirection.Out,
        _ => ParamDirection.In
    };

    // 파라미터 값 PL/SQL 리터럴 포맷
    private static string FormatValue(string v) =>
        long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) || double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? v : $"'{v.Replace("'", "''")}'";
}

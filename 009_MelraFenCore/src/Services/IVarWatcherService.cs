using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

/// <summary>
/// Watch Variables 서비스 — 진단만, 손대지 않음.
/// PL/SQL 실행 후 결과 변수 스냅샷 캡처.
/// </summary>
public interface IVarWatcherService
{
    /// <summary>
    /// PL/SQL 스크립트 실행 후 변수 스냅샷 캡처.
    /// </summary>
    Task<DebugRunResult> RunAndWatchAsync(
        string plsql,
        IReadOnlyList<string> varNames,
        IOracleSession session,
        CancellationToken ct = default);

    /// <summary>
    /// PL/SQL 에 변수 캡처 코드 삽입 (테스트 & 추출용).
    /// 기존 PL/SQL 에 변수명 출력 statements 추가.
    /// </summary>
    string InjectVariableCapture(string plsql, IReadOnlyList<string> varNames);

    /// <summary>
    /// PL/SQL 출력에서 변수값 추출.
    /// </summary>
    Task<VarSnapshot> ExtractSnapshotFromOutputAsync(
        string dbmsOutput,
        IReadOnlyList<string> watchedVars,
        CancellationToken ct = default);
}

using MelraFen.Core.Connection;
using MelraFen.Core.Models;
using MelraFen.Core.SqlBuilder;

namespace MelraFen.Core.Services;

/// <summary>
/// 테이블 변경 서비스 — 사전점검 + 순차 실행 + ① 부분 성공 경고, ② 단건 SQL 분리 실행.
/// Oracle DDL 자동 커밋: 전부 롤백 불가 → 사전점검이 사실상의 안전장치.
/// </summary>
public interface ITableAlterService
{
    /// <summary>
    /// 현재 테이블 메타 읽기 — TableSnapshot 에 채움.
    /// </summary>
    Task<TableSnapshot> LoadSnapshotAsync(IOracleSession session, string owner, string tableName, CancellationToken ct = default);

    /// <summary>
    /// 문장을 순차 실행.
    /// stopOnFirstFailure 가 true 면 실패 시 중단, 이후 문장은 StatementExecutionResult 에 명시.
    /// </summary>
    Task<IReadOnlyList<StatementExecutionResult>> ApplyAsync(
        IOracleSession session,
        IReadOnlyList<AlterStatement> statements,
        bool stopOnFirstFailure = true,
        CancellationToken ct = default);

    /// <summary>
    /// 사전점검 — Explain Plan(EXPLAIN PLAN FOR &lt;sql&gt;) 로 Safe/Caution/Destructive 판정.
    /// SQL 자체는 실행하지 않고 EXPLAIN PLAN + PLAN_TABLE 조회만.
    /// </summary>
    Task<PrecheckResult> RunPrecheckAsync(IOracleSession session, string sql, IReadOnlyDictionary<string, object> parameters, CancellationToken ct = default);
}

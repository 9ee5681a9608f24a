/*
 * Works out which Oracle tuning features this session's account can use, and returns them with a
 * list of reasons for each feature it falls back from. ProbeAsync climbs three ladders in turn:
 * dictionary views, plan source and runtime measurement. Each ladder is tried from richest to
 * poorest and stops at the first query that succeeds. Every step below the top of a ladder adds
 * one degradation message. CanReadAsync runs each probe under its own timeout and turns errors and
 * timeouts into false, so only the caller's cancellation escapes.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Tuning;

/// <summary>
/// 이 세션(계정 권한)으로 튜닝에 쓸 수 있는 단계를 살핀다 — 딕셔너리 뷰(DBA/ALL/USER),
/// 실행계획(DBMS_XPLAN 커서 계획 / PLAN_TABLE 예상치), 실행 측정(행소스 통계 / 세션 통계 / 시간만).
/// 각 단계는 그 뷰를 한 행만 읽어 보는 조회로 판정하고, 못 쓰는 단계는 기능 저하 목록에 까닭을 남긴다.
/// </summary>
public sealed class OracleTuningCapabilityService : IOracleTuningCapabilityService
{
    /// <summary>조회 하나에 주는 시간.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);

    public async Task<OracleTuningCapabilities> ProbeAsync(IOracleSession session, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var degradations = new List<string>();

        // Dictionary views, widest first.
        DictionaryCapabilityTier dictionary;
        // Each later probe runs only when the earlier one fails, so an account that can read
        // DBA_OBJECTS costs a single query here.
        if (await CanReadAsync(session, "SELECT 1 FROM DBA_OBJECTS WHERE ROWNUM = 1", ct).ConfigureAwait(false))
            dictionary = DictionaryCapabilityTier.Dba;
        else if (await CanReadAsync(session, "SELECT 1 FROM ALL_OBJECTS WHERE ROWNUM = 1", ct).ConfigureAwait(false))
            dictionary = DictionaryCapabilityTier.All;
        else if (await CanReadAsync(session, "SELECT 1 FROM USER_OBJECTS WHERE ROWNUM = 1", ct).ConfigureAwait(false))
            dictionary = DictionaryCapabilityTier.User;
        else
            dictionary = DictionaryCapabilityTier.None;
        if (dictionary != DictionaryCapabilityTier.Dba)
            degradations.Add(dictionary switch
            {
                DictionaryCapabilityTier.All => "DBA_* 뷰를 읽을 수 없어 ALL_* 뷰(권한 받은 오브젝트)만 봅니다.",
                DictionaryCapabilityTier.User => "DBA_*·ALL_* 뷰를 읽을 수 없어 내 스키마(USER_*)만 봅니다.",
                _ => "딕셔너리 뷰를 읽을 수 없어 통계·인덱스 정보를 쓸 수 없습니다.",
            });

        // Plans: DBMS_XPLAN.DISPLAY_CURSOR needs the cursor views; EXPLAIN PLAN needs PLAN_TABLE.
        PlanCapabilityTier plan;
        // Both cursor views must be readable. The && skips V$SQL_PLAN when V$SQL fails, and
        // PLAN_TABLE is tried in either case.
        if (await CanReadAsync(session, "SELECT 1 FROM V$SQL WHERE ROWNUM = 1", ct).ConfigureAwait(false)
            && await CanReadAsync(session, "SELECT 1 FROM V$SQL_PLAN WHERE ROWNUM = 1", ct).ConfigureAwait(false))
            plan = PlanCapabilityTier.DbmsXplan;
        else if (await CanReadAsync(session, "SELECT 1 FROM PLAN_TABLE WHERE ROWNUM = 1", ct).ConfigureAwait(false))
            plan = PlanCapabilityTier.PlanTable;
        else
            plan = PlanCapabilityTier.None;
        if (plan == PlanCapabilityTier.PlanTable)
            degradations.Add("V$SQL·V$SQL_PLAN 을 읽을 수 없어 실제 커서 계획 대신 EXPLAIN PLAN 예상치만 봅니다.");
        else if (plan == PlanCapabilityTier.None)
            degradations.Add("PLAN_TABLE 도 쓸 수 없어 실행계획을 비교하지 않습니다.");

        // Runtime measurement, richest first.
        RuntimeCapabilityTier runtime;
        // An account that can read V$MYSTAT and V$STATNAME but not V$SQL_PLAN_STATISTICS_ALL ends
        // at SessionStats with one message.
        if (await CanReadAsync(session, "SELECT 1 FROM V$SQL_PLAN_STATISTICS_ALL WHERE ROWNUM = 1", ct).ConfigureAwait(false))
            runtime = RuntimeCapabilityTier.RowsourceStats;
        else if (await CanReadAsync(session,
                     "SELECT 1 FROM V$MYSTAT m JOIN V$STATNAME n ON m.STATISTIC# = n.STATISTIC# WHERE ROWNUM = 1", ct)
                     .ConfigureAwait(false))
            runtime = RuntimeCapabilityTier.SessionStats;
        else
            runtime = RuntimeCapabilityTier.TimingOnly;
        if (runtime == RuntimeCapabilityTier.SessionStats)
            degradations.Add("V$SQL_PLAN_STATISTICS_ALL 을 읽을 수 없어 행소스별 통계 없이 세션 통계로 비교합니다.");
        else if (runtime == RuntimeCapabilityTier.TimingOnly)
            degradations.Add("V$MYSTAT·V$STATNAME 을 읽을 수 없어 응답 시간만 비교합니다.");

        // The degradation list holds zero to three messages, at most one per ladder, in
        // dictionary, plan, runtime order.
        return new OracleTuningCapabilities(plan, runtime, dictionary, degradations);
    }

    /// <summary>
    /// 조회가 성공하면 true. 권한·존재 오류와 시간 초과는 false — 호출자의 취소만 그대로 던진다.
    /// </summary>
    private static async Task<bool> CanReadAsync(IOracleSession session, string sql, CancellationToken ct)
    {
        // Stops an already-cancelled caller before any query is sent.
        ct.ThrowIfCancellationRequested();
        // The linked token fires on the caller's cancellation or after ProbeTimeout, whichever
        // comes first.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(ProbeTimeout);
        try
        {
            var result = await session.ExecuteAsync(sql, limit.Token).ConfigureAwait(false);
            // A result that reports failure counts as unreadable, the same as a thrown error.
            return result.IsSuccess;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation the caller did not request can only come from the probe timeout, so it
            // means unreadable. When ct itself is cancelled, neither filter matches and the
            // exception propagates.
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }
}

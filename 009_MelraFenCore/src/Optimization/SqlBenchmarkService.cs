/*
 * Benchmarks one Oracle SQL statement, or an original/improved pair, by diffing session statistics
 * and wait events read before and after execution, and attaches the execution plan. RunOneAsync
 * first rejects non-read-only SQL unless DML is allowed. It then snapshots stats, resolves the
 * session SID and snapshots waits, runs the statement under an optional timeout, and snapshots
 * both again. Each snapshot or plan step degrades to null on any error except cancellation, and a
 * null side suppresses its deltas and sets a note. BenchmarkMath holds the DB-free parsing and
 * diff logic these steps call.
 */
using System.Data;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Optimization;

/// <summary>
/// SQL 벤치마크(개선 전/후 비교). Oracle의 V$ 동적 성능 뷰(V$MYSTAT, V$STATNAME,
/// V$SESSION_EVENT)와 SYS_CONTEXT를 읽어 실행 전후의 통계·대기 차이와 실행 계획을 반환한다.
/// </summary>
///
/// <remarks>
/// <para>순서: 시작 스냅샷 → 쿼리 실행 → 끝 스냅샷 → (원본 vs 개선)</para>
/// <para>권한이 없거나 DB가 View를 지원하지 않는 경우 각 단계는 <c>null</c>을 반환한다.
/// 부분 결과는 그대로 돌려주며, 사유는 Note로 알린다.</para>
/// </remarks>
public sealed class SqlBenchmarkService : ISqlBenchmarkService
{
    /// <summary>통계 스냅샷 — 본인 세션의 V$MYSTAT과 V$STATNAME을 조인해서 한 번에 읽는다.</summary>
    public const string StatsSql =
        "SELECT n.NAME AS NAME, m.VALUE AS VALUE " +
        "FROM V$MYSTAT m JOIN V$STATNAME n ON m.STATISTIC# = n.STATISTIC# " +
        "WHERE n.NAME IN ('consistent gets','db block gets','physical reads'," +
        "'session logical reads','CPU used by this session','sorts (memory)'," +
        "'sorts (disk)','parse count (hard)')";

    /// <summary>대기 이벤트 스냅샷 — 이 세션의 V$SESSION_EVENT를 읽는다.</summary>
    public const string WaitSql =
        "SELECT EVENT AS EVENT, WAIT_CLASS AS WAIT_CLASS, TOTAL_WAITS AS TOTAL_WAITS, " +
        "TIME_WAITED_MICRO AS TIME_WAITED FROM V$SESSION_EVENT WHERE SID = :sid";

    /// <summary>통계를 읽을 수 없을 때 Note에 들어갈 문구.</summary>
    public const string PermissionNoteKey = "Bench_NoPriv";
    public const string PermissionNoteFallback = "모름 — V$ 조회 권한이 없어요(성능 통계는 접속 계정에 SELECT 권한이 필요해요).";

    /// <summary>읽기 전용이 아니라 차단했을 때 쓸 문구.</summary>
    public const string BlockedNotReadOnlyKey = "Bench_Blocked_NotReadOnly";
    public const string BlockedNotReadOnlyFallback = "읽기 전용(SELECT/WITH)이 아니라 실행하지 않았어요. 데이터 변경 위험이 있어 기본 차단해요.";

    /// <summary>타임아웃 문구 — {0}에 초 단위 숫자.</summary>
    public const string TimeoutKey = "Bench_Timeout";
    public const string TimeoutFallback = "타임아웃 — {0}초 안에 끝나지 않아 취소했어요.";

    /// <summary>StatsNote/WaitsNote에 넣는 권한 부족 문구.</summary>
    private const string PermissionNote =
        "모름 — V$ 조회 권한이 없어요(성능 통계는 접속 계정에 SELECT 권한이 필요해요).";

    /// <summary>통계를 조사하는 대상 이름(화이트리스트) — 다른 통계가 V$MYSTAT에 들어 있어도 이 이름만 뽑는다.</summary>
    public static readonly string[] StatWhitelist = new[]
    {
        "consistent gets",
        "db block gets",
        "physical reads",
        "session logical reads",
        "CPU used by this session",
        "sorts (memory)",
        "sorts (disk)",
        "parse count (hard)",
    };

    /// <summary>원본/개선 쿼리를 차례로 돌려 비교한다.</summary>
    public async Task<SqlBenchmarkComparison> CompareAsync(
        IOracleSession session,
        string originalSql,
        string improvedSql,
        BenchmarkOptions? options = null,
        CancellationToken ct = default)
    {
        // The SQL strings are not checked here; RunOneAsync turns a null into an empty string,
        // which is then treated as not read-only.
        ArgumentNullException.ThrowIfNull(session);

        // Both runs go one after the other on the same session, so the improved run's snapshots
        // start from the state the original left. A caller cancellation during the first run
        // propagates, and the second never starts.
        var original = await RunOneAsync(session, originalSql, options, ct).ConfigureAwait(false);
        var improved = await RunOneAsync(session, improvedSql, options, ct).ConfigureAwait(false);

        return new SqlBenchmarkComparison
        {
            Original = original,
            Improved = improved,
        };
    }

    /// <summary>쿼리 한 개를 돌리고 스냅샷 차이·대기·실행 계획을 담아 돌려준다.</summary>
    public async Task<SqlBenchmarkRun> RunOneAsync(
        IOracleSession session,
        string sql,
        BenchmarkOptions? options = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        options ??= new BenchmarkOptions();
        // An empty string fails IsReadOnly, so it is blocked unless AllowDml is set.
        sql ??= string.Empty;

        // This check comes before any database call, so a blocked run issues no snapshot,
        // execution or plan query.
        if (!IsReadOnly(sql) && !options.AllowDml)
            return new SqlBenchmarkRun
            {
                Sql = sql,
                Executed = false,
                BlockedReason = BlockedNotReadOnlyFallback,
            };

        // Snapshots are taken before the stopwatch starts, so their cost is not counted in
        // ElapsedMs.
        var statsBefore = await TrySnapshotStatsAsync(session, ct).ConfigureAwait(false);
        // A null SID makes both wait snapshots null without querying, which leaves Waits empty and
        // sets WaitsNote.
        var sid = await TryGetSidAsync(session, ct).ConfigureAwait(false);
        var waitsBefore = await TrySnapshotWaitsAsync(session, sid, ct).ConfigureAwait(false);

        bool executed = true;
        bool succeeded = false;
        string? errorMessage = null;
        int rowCount = 0;
        // The timeout is applied only to a linked source used for the execution itself; the
        // after-snapshots and the plan use the caller's token, so they still run after a timeout.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A zero or negative Timeout leaves the execution bounded only by the caller's token.
        if (options.Timeout > TimeSpan.Zero)
            linked.CancelAfter(options.Timeout);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var result = await session.ExecuteAsync(sql, linked.Token).ConfigureAwait(false);
            sw.Stop();
            succeeded = result.IsSuccess;
            errorMessage = result.IsSuccess ? null : result.ErrorMessage;
            // A result table gives its row count; otherwise the affected-row count is used.
            rowCount = result.Data?.Rows.Count ?? result.AffectedRows;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // 호출자가 요청한 취소는 그대로 위로 올린다.
        }
        catch (OperationCanceledException)
        {
            // Reached only when the linked token fired while the caller's token did not, which
            // means the timeout expired. For example, a 30-second timeout yields the message with
            // "30".
            sw.Stop();
            succeeded = false;
            errorMessage = string.Format(TimeoutFallback, options.Timeout.TotalSeconds.ToString("0"));
        }
        catch (Exception ex)
        {
            sw.Stop();
            succeeded = false;
            // Other execution failures are recorded rather than thrown, so the after-snapshots and
            // the plan are still collected.
            errorMessage = ex.Message;
        }

        var elapsedMs = sw.ElapsedMilliseconds;

        var statsAfter = await TrySnapshotStatsAsync(session, ct).ConfigureAwait(false);
        var waitsAfter = await TrySnapshotWaitsAsync(session, sid, ct).ConfigureAwait(false);

        // Deltas are computed only when both snapshots exist; a missing side gives an empty list,
        // and the matching note below explains why.
        var stats = statsBefore != null && statsAfter != null
            ? BenchmarkMath.ComputeStatDeltas(statsBefore, statsAfter, StatWhitelist)
            : Array.Empty<StatDelta>();

        var waits = waitsBefore != null && waitsAfter != null
            ? BenchmarkMath.ComputeWaitDeltas(waitsBefore, waitsAfter)
            : Array.Empty<WaitDelta>();

        // The plan is requested even for failed or timed-out runs, and is null if that request
        // fails.
        var planText = await TryGetPlanAsync(session, sql, ct).ConfigureAwait(false);

        return new SqlBenchmarkRun
        {
            Sql = sql,
            Executed = executed,
            Succeeded = succeeded,
            ErrorMessage = errorMessage,
            ElapsedMs = elapsedMs,
            RowCount = rowCount,
            PlanText = planText,
            Stats = stats,
            Waits = waits,
            StatsNote = (statsBefore == null || statsAfter == null) ? PermissionNote : null,
            WaitsNote = (waitsBefore == null || waitsAfter == null) ? PermissionNote : null,
        };
    }

    /// <summary>SELECT·WITH 로 시작하면 읽기 전용으로 본다(앞쪽 여는 괄호는 벗긴다).</summary>
    public static bool IsReadOnly(string sql)
    {
        // Surrounding whitespace, leading opening parentheses and case are removed first, so "  (
        // with x as ..." counts as read-only. Text starting with a comment or any other keyword
        // does not.
        var head = (sql ?? string.Empty).Trim().TrimStart('(').TrimStart().ToUpperInvariant();
        return head.StartsWith("SELECT", StringComparison.Ordinal) ||
               head.StartsWith("WITH", StringComparison.Ordinal);
    }

    /// <summary>
    /// The result is null when the query fails, returns no table or throws, which is how missing V$
    /// privileges surface. Cancellation is rethrown so it is not mistaken for missing privileges.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, long>?> TrySnapshotStatsAsync(
        IOracleSession session,
        CancellationToken ct)
    {
        try
        {
            var result = await session.ExecuteAsync(StatsSql, ct).ConfigureAwait(false);
            if (!result.IsSuccess || result.Data == null) return null;
            return BenchmarkMath.ParseStatTable(result.Data);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>V$SESSION_EVENT 조회에 필요한 SID를 SYS_CONTEXT로 얻는다.</summary>
    private static async Task<long?> TryGetSidAsync(IOracleSession session, CancellationToken ct)
    {
        try
        {
            var result = await session.ExecuteAsync(
                "SELECT SYS_CONTEXT('USERENV','SID') AS SID FROM DUAL", ct).ConfigureAwait(false);
            if (!result.IsSuccess || result.Data == null || result.Data.Rows.Count == 0) return null;
            // SYS_CONTEXT returns text, so the first cell is parsed; a value that is not a number
            // gives null.
            return long.TryParse(result.Data.Rows[0][0]?.ToString(), out var v) ? v : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each tuple holds the event name, its wait class, the total wait count and the time waited.
    /// WaitSql aliases the time from TIME_WAITED_MICRO, so it is in microseconds.
    /// </summary>
    private static async Task<IReadOnlyList<(string Event, string WaitClass, long TotalWaits, long TimeWaited)>?> TrySnapshotWaitsAsync(
        IOracleSession session,
        long? sid,
        CancellationToken ct)
    {
        if (sid == null) return null;
        try
        {
            // The key "sid" binds to the :sid placeholder in WaitSql.
            var parameters = new Dictionary<string, object?> { ["sid"] = sid.Value };
            var result = await session.ExecuteAsync(WaitSql, parameters, ct).ConfigureAwait(false);
            if (!result.IsSuccess || result.Data == null) return null;
            return BenchmarkMath.ParseWaitTable(result.Data);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    private static async Task<string?> TryGetPlanAsync(
        IOracleSession session,
        string sql,
        CancellationToken ct)
    {
        try
        {
            var plan = await session.GetExecutionPlanAsync(sql, ct).ConfigureAwait(false);
            // Plan rows are joined into one text by ExtractPlanText.
            return BenchmarkMath.ExtractPlanText(plan);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// DataTable 파싱과 V$ 스냅샷 차이 계산은 DB를 띄우지 않고도 단위 테스트하도록
/// 정적 함수로 뽑아 둔다.
/// </summary>
public static class BenchmarkMath
{
    /// <summary>{NAME, VALUE} 2컬럼 테이블을 이름-값 사전으로 푼다. 숫자로 바꾸기 안 되는 행은 건너뛴다.</summary>
    public static IReadOnlyDictionary<string, long> ParseStatTable(DataTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // Names are matched case-insensitively; if a name appears twice, the later row wins.
        var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Missing columns give an empty dictionary rather than null. Every whitelisted stat is
        // then skipped, so Stats is empty and no note is set.
        if (!table.Columns.Contains("NAME") || !table.Columns.Contains("VALUE")) return result;

        foreach (DataRow row in table.Rows)
        {
            var name = row["NAME"]?.ToString();
            if (string.IsNullOrEmpty(name)) continue;
            // Rows whose VALUE does not parse as a long, such as a database null, are dropped.
            if (!long.TryParse(row["VALUE"]?.ToString(), out var value)) continue;
            result[name] = value;
        }
        return result;
    }

    /// <summary>이전과 이후 사이의 차이를 구한다. 한쪽에만 있는 스냅샷도 0으로 간주하지 않고 null로 남겨 둔다.</summary>
    public static IReadOnlyList<StatDelta> ComputeStatDeltas(
        IReadOnlyDictionary<string, long> before,
        IReadOnlyDictionary<string, long> after,
        IEnumerable<string> whitelist)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(whitelist);

        var deltas = new List<StatDelta>();
        // Output order follows the whitelist, not the snapshot order.
        foreach (var name in whitelist)
        {
            // For example, 'consistent gets' with 100 before and 150 after gives Before 100 and
            // After 150. A name present only after gives a null Before.
            long? b = before.TryGetValue(name, out var bv) ? bv : (long?)null;
            long? a = after.TryGetValue(name, out var av) ? av : (long?)null;
            if (b == null && a == null) continue; // 두 곳 다 모르면 아예 넣지 않는다.

            deltas.Add(new StatDelta(
                Name: name,
                Before: b,
                After: a));
        }
        return deltas;
    }

    /// <summary>V$SESSION_EVENT 테이블{EVENT, WAIT_CLASS, TOTAL_WAITS, TIME_WAITED}을 풀어낸다.</summary>
    public static IReadOnlyList<(string Event, string WaitClass, long TotalWaits, long TimeWaited)> ParseWaitTable(DataTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        var result = new List<(string, string, long, long)>();
        // Without an EVENT column nothing can be keyed, so an empty list is returned.
        if (!table.Columns.Contains("EVENT")) return result;

        bool hasClass = table.Columns.Contains("WAIT_CLASS");
        bool hasTot = table.Columns.Contains("TOTAL_WAITS");
        bool hasTime = table.Columns.Contains("TIME_WAITED");
        foreach (DataRow row in table.Rows)
        {
            var e = row["EVENT"]?.ToString() ?? string.Empty;
            var wc = hasClass ? (row["WAIT_CLASS"]?.ToString() ?? string.Empty) : string.Empty;
            long tot = 0, tm = 0;
            // A failed TryParse sets its output to 0, so missing or unparsable counts and times
            // become 0.
            if (hasTot) long.TryParse(row["TOTAL_WAITS"]?.ToString(), out tot);
            if (hasTime) long.TryParse(row["TIME_WAITED"]?.ToString(), out tm);
            result.Add((e, wc, tot, tm));
        }
        return result;
    }

    /// <summary>대기 이벤트 차이. 이전에 보이지 않던 이벤트는 0을 기준으로 차이를 그대로 낸다.</summary>
    public static IReadOnlyList<WaitDelta> ComputeWaitDeltas(
        IReadOnlyList<(string Event, string WaitClass, long TotalWaits, long TimeWaited)> before,
        IReadOnlyList<(string Event, string WaitClass, long TotalWaits, long TimeWaited)> after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Grouping keeps the first row for each event name, ignoring case, so duplicate names
        // cannot make ToDictionary throw.
        var beforeByEvent = before
            .GroupBy(x => x.Event, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var deltas = new List<WaitDelta>();
        // Only events present after the run are visited, so an event seen only before the run is
        // never reported.
        foreach (var a in after)
        {
            bool hasBefore = beforeByEvent.TryGetValue(a.Event, out var b);
            var dwait = a.TotalWaits - (hasBefore ? b.TotalWaits : 0);
            // Example: an event with 5 waits and 200 µs before, then 8 waits and 350 µs after,
            // gives a delta of 3 waits and 150 µs. A new event with 2 waits and 40 µs is measured
            // from 0.
            var dtime = a.TimeWaited - (hasBefore ? b.TimeWaited : 0);
            // 둘 다 변함없는 건 지표에서 빼고 알리지 않는다. 
            if (dwait == 0 && dtime == 0) continue;
            deltas.Add(new WaitDelta(
                Event: a.Event,
                WaitClass: a.WaitClass,
                WaitsBefore: hasBefore ? b.TotalWaits : 0,
                WaitsAfter: a.TotalWaits,
                TimeWaitedBefore: hasBefore ? b.TimeWaited : 0,
                TimeWaitedAfter: a.TimeWaited));
        }
        return deltas;
    }

    /// <summary>DataTable의 PLAN_TABLE_OUTPUT(없으면 첫 컬럼) 문자열들을 개행으로 이어 붙인다.</summary>
    public static string? ExtractPlanText(DataTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // PLAN_TABLE_OUTPUT is preferred, which is the column DBMS_XPLAN output uses; otherwise
        // the first column is used.
        var col = table.Columns.Contains("PLAN_TABLE_OUTPUT")
            ? "PLAN_TABLE_OUTPUT"
            : (table.Columns.Count > 0 ? table.Columns[0].ColumnName : null);
        // A table with no columns gives an empty string, not null.
        if (col == null) return string.Empty;

        var lines = table.Rows
            .Cast<DataRow>()
            .Select(r => r[col]?.ToString() ?? string.Empty);
        // Rows are joined with "\n"; a table with no rows also gives an empty string.
        return string.Join("\n", lines);
    }
}

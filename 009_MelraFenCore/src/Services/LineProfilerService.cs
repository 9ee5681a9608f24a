/*
 * Drives Oracle's DBMS_PROFILER line profiler through an IOracleSession. StartAsync begins a run
 * and returns its RUNID, StopAsync ends the run, GetResultsAsync reads per-line timings for a
 * RUNID into a ProfileRun, and ListRunsAsync lists recent runs. The intended order is start, run
 * the PL/SQL to be measured, stop, and then read the results. Every query result passes through
 * QueryFailureGuard.RequireTable, so a failed query throws instead of looking like an empty
 * result. Column values that cannot be parsed fall back to 0 or DateTime.MinValue.
 */
using MelraFen.Core.Connection;
using MelraFen.Core.Models;

namespace MelraFen.Core.Services;

public class LineProfilerService : ILineProfilerService
{
    /// <summary>
    /// Returns the run id that GetResultsAsync later needs. Throws InvalidOperationException if the
    /// profiler cannot start or no run row comes back.
    /// </summary>
    public async Task<long> StartAsync(IOracleSession session,
        CancellationToken ct = default)
    {
        // 명시적 `BEGIN … END;` 블록으로 DBMS_PROFILER.START_PROFILER 호출.
        var runName = $"MelraFen_{DateTime.Now:yyyyMMdd_HHmmss}";
        var (startR, _) = await session.ExecutePlSqlAsync(
            $"BEGIN DBMS_PROFILER.START_PROFILER('{runName}'); END;", ct);
        if (!startR.IsSuccess)
            throw new InvalidOperationException(
                "DBMS_PROFILER 시작 실패 (EXECUTE 권한 필요): " + startR.ErrorMessage);

        // SELECT 결과 테이블(PLSQL_PROFILER_RUNS) 미존재 등 조회 실패 시 빈 DataTable
        // 로 취급해 원인이 묻히던 문제를 방지해, 명시적 예외로 막는다.
        var table = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync("SELECT MAX(RUNID) RUNID FROM PLSQL_PROFILER_RUNS", ct),
            $"프로파일러 RUNID(PLSQL_PROFILER_RUNS)");
        if (table.Rows.Count == 0)
            throw new InvalidOperationException(
                "프로파일러를 시작했는데 PLSQL_PROFILER_RUNS 에 실행 기록이 한 건도 없습니다.");
        // The run id is the largest RUNID in the table, taken as the run just started. A null or
        // unparsable value yields 0 instead of throwing.
        return long.TryParse(table.Rows[0]["RUNID"]?.ToString(), out long rid) ? rid : 0;
    }

    /// <summary>
    /// Throws if STOP_PROFILER reports failure. Results should only be read with GetResultsAsync
    /// after this call completes.
    /// </summary>
    public async Task StopAsync(long runId, IOracleSession session,
        CancellationToken ct = default)
    {
        var (r, _) = await session.ExecutePlSqlAsync(
            "BEGIN DBMS_PROFILER.STOP_PROFILER; END;", ct);
        if (!r.IsSuccess)
            throw new InvalidOperationException("DBMS_PROFILER 중지 실패: " + r.ErrorMessage);
    }

    public async Task<ProfileRun> GetResultsAsync(long runId, IOracleSession session,
        CancellationToken ct = default)
    {
        // PLSQL_PROFILER_RUNS.RUN_DATE 는 DATE. 해석 실패 시 MinValue.
        var runTable  = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync($"SELECT RUN_DATE FROM PLSQL_PROFILER_RUNS WHERE RUNID={runId}", ct),
            $"Run {runId} 실행 시각(PLSQL_PROFILER_RUNS)");
        // If the run row is missing or RUN_DATE cannot be parsed, startedAt is DateTime.MinValue,
        // and a ProfileRun is still returned.
        var startedAt = runTable.Rows.Count > 0
            && DateTime.TryParse(runTable.Rows[0]["RUN_DATE"]?.ToString(), out var rd)
            ? rd
            : DateTime.MinValue;

        var table = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(
                $"SELECT u.UNIT_NAME, u.UNIT_TYPE, " +
                $"d.LINE#, d.TOTAL_OCCUR, d.TOTAL_TIME, d.MIN_TIME, d.MAX_TIME " +
                $"FROM PLSQL_PROFILER_UNITS u " +
                $"JOIN PLSQL_PROFILER_DATA d ON d.RUNID=u.RUNID AND d.UNIT_NUMBER=u.UNIT_NUMBER " +
                $"WHERE u.RUNID={runId} " +
                $"ORDER BY u.UNIT_NAME, d.LINE#", ct),
            $"Run {runId} 라인별 프로파일(PLSQL_PROFILER_DATA)");

        // Rows are grouped by unit name and type. LINQ GroupBy keeps first-seen order, so units
        // stay sorted by name and each unit's lines keep the query's LINE# order. Null names or
        // types become empty strings, and unparsable numbers become 0. The three time columns are
        // integer-divided by 1000, so a TOTAL_TIME of 2500 becomes 2.
        var units = table.Rows.Cast<System.Data.DataRow>()
            .GroupBy(r => (
                name: r["UNIT_NAME"]?.ToString() ?? "",
                type: r["UNIT_TYPE"]?.ToString() ?? ""))
            .Select(g => new ProfileUnit(g.Key.name, g.Key.type,
                g.Select(r => new ProfileLine(
                    int.TryParse(r["LINE#"]?.ToString(), out int ln) ? ln : 0,
                    long.TryParse(r["TOTAL_OCCUR"]?.ToString(), out long oc) ? oc : 0,
                    long.TryParse(r["TOTAL_TIME"]?.ToString(), out long tt) ? tt / 1000 : 0,
                    long.TryParse(r["MIN_TIME"]?.ToString(), out long mn) ? mn / 1000 : 0,
                    long.TryParse(r["MAX_TIME"]?.ToString(), out long mx) ? mx / 1000 : 0
                ))
                .ToList().AsReadOnly()))
            .ToList().AsReadOnly();

        return new ProfileRun(runId, startedAt, units);
    }

    /// <summary>
    /// Returns at most the 20 runs with the latest RUN_DATE, newest first. An empty table gives an
    /// empty list, and an unparsable id or date falls back to 0 or DateTime.MinValue.
    /// </summary>
    public async Task<IReadOnlyList<(long runId, DateTime startedAt)>> ListRunsAsync(
        IOracleSession session, CancellationToken ct = default)
    {
        var table = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(
                "SELECT RUNID, RUN_DATE FROM PLSQL_PROFILER_RUNS " +
                "ORDER BY RUN_DATE DESC FETCH FIRST 20 ROWS ONLY", ct),
            "프로파일러 실행 목록(PLSQL_PROFILER_RUNS)");
        return table.Rows.Cast<System.Data.DataRow>()
            .Select(r => (
                runId: long.TryParse(r["RUNID"]?.ToString(), out long rid) ? rid : 0L,
                startedAt: DateTime.TryParse(r["RUN_DATE"]?.ToString(), out var rd)
                    ? rd : DateTime.MinValue))
            .ToList().AsReadOnly();
    }
}

/*
 * Summarises Oracle wait time by fetching the top non-idle system wait events and grouping them
 * into categories ranked by total seconds waited. Both methods query through the session passed in
 * as an argument, not the one stored by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Connection;
namespace MelraFen.Core.Services;
public class WaitRadarService : IWaitRadarService
{
    private readonly IOracleSession _session;
    public WaitRadarService(IOracleSession session) { _session = session; }

    public async Task<IReadOnlyList<WaitCategory>> GetWaitCategoriesAsync(IOracleSession session, CancellationToken ct = default)
    {
        // Categories are built from at most 100 events. Each category sums its events' WaitSec,
        // counts them and keeps its five longest; for example, events of 50, 30 and 20 seconds
        // give a total of 100 and a count of 3.
        var events = await GetTopWaitEventsAsync(100, session, ct);
        return events.GroupBy(e => e.Category)
            .Select(g => new WaitCategory(g.Key, g.Sum(e => e.WaitSec), g.Count(),
                g.OrderByDescending(e => e.WaitSec).Take(5).ToList().AsReadOnly()))
            .OrderByDescending(c => c.TotalWaitSec).ToList().AsReadOnly();
    }

    public async Task<IReadOnlyList<WaitEvent>> GetTopWaitEventsAsync(int topN, IOracleSession session, CancellationToken ct = default)
    {
        // Requests outside 1 to 500 are pulled into range, so 0 fetches one row and 1000 fetches
        // 500.
        var clampedTopN = Math.Clamp(topN, 1, 500);
        // TIME_WAITED is in centiseconds, so 12345 becomes 123.45 seconds. Idle and zero-wait
        // events are dropped before the ranking.
        var sql = $"SELECT EVENT, WAIT_CLASS, " +
                  $"       ROUND(TIME_WAITED/100, 2) WAIT_SEC, " +
                  $"       TOTAL_WAITS WAITS " +
                  $"FROM V$SYSTEM_EVENT " +
                  $"WHERE WAIT_CLASS != 'Idle' AND TIME_WAITED > 0 " +
                  $"ORDER BY TIME_WAITED DESC FETCH FIRST {clampedTopN} ROWS ONLY";
        var result = await session.ExecuteAsync(sql, ct);
        var rows = QueryFailureGuard.RequireTable(result, "V$SYSTEM_EVENT 대기 이벤트").Rows;
        return rows.Cast<DataRow>()
            .Select(r => new WaitEvent(
                r["EVENT"]?.ToString() ?? "", r["WAIT_CLASS"]?.ToString() ?? "Other",
                double.TryParse(r["WAIT_SEC"]?.ToString(), out var w) ? w : 0,
                long.TryParse(r["WAITS"]?.ToString(), out var wc) ? wc : 0)).ToList().AsReadOnly();
    }
}

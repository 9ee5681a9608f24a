using System.Data;
using System.Runtime.CompilerServices;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

/// <summary>
/// Oracle V$DIAG_ALERT_EXT를 폴링하여 신규 얼럿 라인을 스트리밍
/// </summary>
public class AlertStreamService : IAlertStreamService
{
    /// <summary>
    /// alert log를 실시간 스트리밍 — 2초 간격 폴링. 쿼리 실패는 "[오류]" 라인으로 방출(연속된 같은 오류는 1회만)하고 폴링 계속
    /// </summary>
    public async IAsyncEnumerable<string> StreamAsync(
        IOracleSession session,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Starting at 0 reads the existing log from the beginning, at most 100 rows per poll, so a
        // large backlog drains 100 lines every 2 seconds.
        long lastId = 0;  // 0이면 기존 전체 조회 (처음 실행)
        string? lastError = null;
        while (!ct.IsCancellationRequested)
        {
            IReadOnlyList<string> lines = Array.Empty<string>();
            string? error = null;
            try
            {
                (lines, lastId) = await FetchNewLinesAsync(session, lastId, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { error = $"[오류] {ex.Message}"; }
            if (error != null)
            {
                // Only consecutive repeats are suppressed. A successful poll resets lastError, so
                // the same error appears again if it returns later.
                if (error != lastError)   // 같은 오류 연속 방출(2초마다 스팸) 방지
                {
                    lastError = error;
                    yield return error;
                }
            }
            else
            {
                lastError = null;
                foreach (var line in lines)
                {
                    // Lines still left in the batch when cancellation arrives are not emitted.
                    if (ct.IsCancellationRequested) break;
                    yield return line;
                }
            }
            try { await Task.Delay(2000, ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// lastId 이후의 신규 얼럿 행 조회하여 (라인들, 최신 RECORD_ID) 반환
    /// </summary>
    private async Task<(IReadOnlyList<string> lines, long maxId)> FetchNewLinesAsync(
        IOracleSession session, long lastId, CancellationToken ct)
    {
        var sql = $"SELECT RECORD_ID, MESSAGE_TEXT FROM V$DIAG_ALERT_EXT " +
                  $"WHERE RECORD_ID > {lastId} ORDER BY RECORD_ID ASC FETCH FIRST 100 ROWS ONLY";
        var result = await session.ExecuteAsync(sql, ct);
        if (!result.IsSuccess || result.Data == null)
            throw new InvalidOperationException(
                "V$DIAG_ALERT_EXT 를 읽지 못했습니다 — " + (result.ErrorMessage ?? "사유 없음") +
                " (얼럿이 없는 것이 아니라 조회에 실패한 것입니다)");

        var lines = new List<string>();
        // Starting from lastId keeps the position when no rows come back. A row whose ID does not
        // parse does not advance it.
        long maxId = lastId;
        foreach (DataRow row in result.Data.Rows)
        {
            if (long.TryParse(row[0]?.ToString(), out long id) && id > maxId) maxId = id;
            var msg = row[1]?.ToString() ?? "";
            // Empty messages are dropped, but their RECORD_ID still advances maxId, so they are
            // not fetched again.
            if (!string.IsNullOrEmpty(msg)) lines.Add(msg);
        }
        return (lines.AsReadOnly(), maxId);
    }
}

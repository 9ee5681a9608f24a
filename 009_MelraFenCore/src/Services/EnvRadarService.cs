/*
 * Builds a per-environment health snapshot from an Oracle session: version banner, active user
 * session count, blocked session count and the fullest tablespace. GetSnapshotAsync runs four
 * queries one after another on the same session and reads the first row of each, and
 * GetAllSnapshotsAsync starts one such call per environment and awaits them together. A
 * disconnected session or any thrown exception yields a snapshot marked not connected with zeroed
 * figures instead of an error.
 */
using System.Data;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

/// <summary>
/// 운영 환경 어깨 너머(Overview) 대시보드용 스냅샷 서비스 — 4종 쿼리를 하나의 세션에서 수행
/// </summary>
public class EnvRadarService : IEnvRadarService
{
    /// <summary>
    /// 세션 1개로 4개 쿼리를 수행하여 EnvSnapshot 한 건 생성 (호출부는 병렬 호출로 5초 내 충족)
    /// </summary>
    public async Task<EnvSnapshot> GetSnapshotAsync(
        string label, IOracleSession session, CancellationToken ct = default)
    {
        // Skips every query when disconnected, but still returns the label and current time so the
        // caller gets one entry per environment.
        if (!session.IsConnected)
            return new EnvSnapshot(label, false, null, 0, 0, 0, "", DateTime.Now);

        try
        {
            var versionResult = await session.ExecuteAsync(
                "SELECT BANNER FROM V$VERSION WHERE ROWNUM=1", ct);

            var activeResult = await session.ExecuteAsync(
                "SELECT COUNT(*) CNT FROM V$SESSION WHERE STATUS='ACTIVE' AND TYPE='USER'", ct);

            var blockerResult = await session.ExecuteAsync(
                "SELECT COUNT(*) CNT FROM V$SESSION WHERE BLOCKING_SESSION IS NOT NULL", ct);

            // Used percent per tablespace is (1 - free/total)*100, rounded to one decimal, so 200
            // total bytes with 50 free gives 75.0. NVL makes a tablespace with no free-space rows
            // count as 100, and only the highest row is fetched.
            var spaceResult = await session.ExecuteAsync(
                "SELECT TABLESPACE_NAME, ROUND((1-FREE_BYTES/TOTAL_BYTES)*100,1) PCT " +
                "FROM (SELECT DF.TABLESPACE_NAME, DF.TOTAL_BYTES, " +
                "      NVL(FS.FREE_BYTES,0) FREE_BYTES " +
                "      FROM (SELECT TABLESPACE_NAME, SUM(BYTES) TOTAL_BYTES FROM DBA_DATA_FILES GROUP BY TABLESPACE_NAME) DF " +
                "      LEFT JOIN (SELECT TABLESPACE_NAME, SUM(BYTES) FREE_BYTES FROM DBA_FREE_SPACE GROUP BY TABLESPACE_NAME) FS " +
                "      ON DF.TABLESPACE_NAME=FS.TABLESPACE_NAME) " +
                "ORDER BY PCT DESC FETCH FIRST 1 ROWS ONLY", ct);

            // A query that fails without throwing leaves Data null, so the value falls back to
            // null or zero while the snapshot is still marked connected.
            var oracleVersion = versionResult.Data?.Rows.Cast<DataRow>()
                .FirstOrDefault()?["BANNER"]?.ToString();

            // TryParse leaves the count at 0 when the row or value is missing or unparsable.
            int.TryParse(activeResult.Data?.Rows.Cast<DataRow>()
                .FirstOrDefault()?["CNT"]?.ToString(), out int activeSessions);

            int.TryParse(blockerResult.Data?.Rows.Cast<DataRow>()
                .FirstOrDefault()?["CNT"]?.ToString(), out int blockerCount);

            var spaceRow = spaceResult.Data?.Rows.Cast<DataRow>().FirstOrDefault();
            double spaceMaxPct = double.TryParse(spaceRow?["PCT"]?.ToString(), out double pct) ? pct : 0;
            string spaceMaxTablespace = spaceRow?["TABLESPACE_NAME"]?.ToString() ?? "";

            return new EnvSnapshot(
                label, true, oracleVersion, activeSessions, blockerCount,
                spaceMaxPct, spaceMaxTablespace, DateTime.Now);
        }
        catch
        {
            // Catches everything, cancellation included, and reports the environment as
            // disconnected.
            return new EnvSnapshot(label, false, null, 0, 0, 0, "", DateTime.Now);
        }
    }

    /// <summary>
    /// 환경 목록을 병렬로 스냅샷 — 전체 소요는 가장 느린 스냅샷 수준
    /// </summary>
    public async Task<IReadOnlyList<EnvSnapshot>> GetAllSnapshotsAsync(
        IReadOnlyList<(string Label, IOracleSession Session)> envs,
        CancellationToken ct = default)
    {
        // Select is lazy, so WhenAll enumerates it and starts every snapshot before awaiting; the
        // results keep the order of envs.
        var tasks = envs.Select(e => GetSnapshotAsync(e.Label, e.Session, ct));
        return await Task.WhenAll(tasks);
    }
}

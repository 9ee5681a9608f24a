namespace MelraFen.Core.Services;

using MelraFen.Core.Connection;

/// <summary>
/// AWR 리포트 뷰어 서비스 인터페이스
/// DBA_HIST_* 뷰 조회 및 텍스트 리포트 구성
/// </summary>
public interface IAWRViewerService
{
    /// <summary>
    /// 최근 스냅샷 목록 조회
    /// </summary>
    Task<IReadOnlyList<AwrSnapshot>> GetSnapshotsAsync(int lastN = 20, IOracleSession? session = null,
        CancellationToken ct = default);

    /// <summary>
    /// 두 스냅샷 사이의 Top SQL 조회
    /// </summary>
    Task<IReadOnlyList<AwrTopSql>> GetTopSqlBetweenSnapshotsAsync(long snapId1, long snapId2,
        int topN, IOracleSession session, CancellationToken ct = default);

    /// <summary>
    /// AWR 텍스트 리포트 생성
    /// </summary>
    Task<string> GenerateTextReportAsync(long snapId1, long snapId2, IOracleSession session,
        CancellationToken ct = default);
}

/// <summary>AWR 스냅샷 정보</summary>
public record AwrSnapshot(
    long SnapId,
    DateTime BeginTime,
    DateTime EndTime,
    string InstanceName,
    int Sessions);

/// <summary>AWR 구간 Top SQL 정보</summary>
public record AwrTopSql(
    string SqlId,
    string SqlText,
    long Executions,
    double ElapsedSec,
    double CpuSec,
    double BufferGets,
    double DiskReads);

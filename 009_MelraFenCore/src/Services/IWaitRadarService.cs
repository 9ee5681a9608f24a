using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

/// <summary>
/// Wait Radar 서비스 — 튜닝 도구 아님, 실시간 대기 이벤트 분류 조회.
/// V$SESSION_WAIT 기반.
/// </summary>
public interface IWaitRadarService
{
    /// <summary>
    /// 대기 이벤트를 카테고리별로 분류하여 조회.
    /// IO, Lock, CPU, Network, Other 로 구분.
    /// </summary>
    Task<IReadOnlyList<WaitCategory>> GetWaitCategoriesAsync(IOracleSession session, CancellationToken ct = default);

    /// <summary>
    /// 상위 대기 이벤트 조회.
    /// </summary>
    Task<IReadOnlyList<WaitEvent>> GetTopWaitEventsAsync(int topN, IOracleSession session, CancellationToken ct = default);
}

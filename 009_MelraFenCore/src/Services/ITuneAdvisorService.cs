using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

/// <summary>
/// SQL 튜닝 어드바이저 서비스 — 대화형 "문장 읽어주고 판별".
/// 절대 하지 말 것: 일괄 자동화. 매 문장마다 왜(why) 보여주기.
/// </summary>
public interface ITuneAdvisorService
{
    /// <summary>
    /// SQL 문장을 분석하여 튜닝 제안 반환 — 인덱스 추가, 인라인뷰, 조건절 재정리, 통계 잠금 해제 등.
    /// 각 제안에는 왜(why) 가 포함되어야 함.
    /// </summary>
    Task<TuneResult> AnalyzeAsync(string sql, IOracleSession session, CancellationToken ct = default);
}

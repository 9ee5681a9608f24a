namespace MelraFen.Core.Report;

/// <summary>
/// 스펙 보고서의 각 절이 지금 무엇인가 — 상태기계 스킬의 불변식: **값과 부재와 조건부
/// 미제출 중 셋 중 하나만** 참이고 둘이 읽히지 않는다.
///
/// 왜 <c>bool</c> 하나가 아니라 여럿인가 — 가짜 답을 막는 결정이 **어느 진단에** 매달리는지 적기 위해서다:
/// <list type="bullet">
/// <item><c>Ok</c>: 진단이 알았고 값이 있다(제출 데이터).</item>
/// <item><c>Empty</c>: 진단이 <b>해 보고 0건</b>이라 했다 — 그래서 "해당 없음" 또는 "제약 미설정"
///     같은 주장을 본문에 적을 수 있다(주장 전용 데이터).</item>
/// <item><c>Canceled</c>: 채집이 취소됐다.</item>
/// <item><c>Failed</c>/<c>TimedOut</c>: 닿았으나 실패했다.</item>
/// <item><c>NotPermitted</c>/<c>NotSupported</c>: 접근 자체가 막혔다 — 런북에 알려진 패턴.</item>
/// <item><c>NotCollected</c>: 아직 모른다 — 채집을 건너뛰었다.</item>
/// <item><c>NotImplemented</c>: 쓰는 도구가 아직 <b>그 일</b>을 하지 않는다.</item>
/// <item><c>Unknown</c>: 초기값이거나, 실패 종류를 다른 상태로 옮길 수 없다.</item>
/// <item><c>NotApplicable</c>: 이 오브젝트 종류에는 그런 절이 없다 — 빠진 몫이 아니다.</item>
/// </list>
/// </summary>
public enum SpecSectionState
{
    /// <summary>
    /// Unknown must stay the zero value, so that a default SpecSection or an unmapped failure kind
    /// reads as Unknown, never as Ok or Empty, and no default can claim NONE.
    /// </summary>
    Unknown,
    Ok,
    Empty,
    Canceled,
    TimedOut,
    NotPermitted,
    Failed,
    NotSupported,
    NotCollected,
    NotImplemented,
    NotApplicable,
}

using MelraFen.Diagrams.Erd;

namespace MelraFen.Diagrams.Report;

/// <summary>
/// ErdBridge.Read 의 채점 결과.
/// Status: 채점 결과 구분. Accepted 가 아닌 값은 종결점이에요.
/// Entity: 확인된 엔터티(Accepted 외에는 null).
/// Clicks: 요청의 clicks 값(1 또는 2, 메시지 형식 검사에서 실패하면 0).
/// InPicked: 엔터티가 사용자 선택 대상 안에 있는지.
/// </summary>
public sealed record ErdBridgeHit(ErdBridgeStatus Status, ErdEntity? Entity, int Clicks, bool InPicked)
{
    /// <summary>
    /// Also requires Entity, so an Accepted status with a null entity does not count as accepted.
    /// </summary>
    public bool Accepted => Status == ErdBridgeStatus.Accepted && Entity is not null;
}

namespace MelraFen.Core.Ui;

/// <summary>
/// 결과 pane 높이 결정의 결과 — 픽셀 값 + "사용자가 직접 정한 저장값이냐 / 자동 기본값이냐" 플래그.
/// 같은 높이값으로 표현해도 자동 기본값과 저장된 사용자값은 다르게 처리되어야 한다 (UI 스케일 보정
/// 대상 여부, persist 대상 여부 등). 그래서 Px 와 플래그를 한 객체로 묶어 둔다.
/// </summary>
public sealed record ResultPaneHeight(double Px, bool FromUser);

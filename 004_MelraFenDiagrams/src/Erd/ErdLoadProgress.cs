namespace MelraFen.Diagrams.Erd;

/// <summary>
/// ERD 재료 읽기 진행 — 마친 테이블 수 <c>Done</c>, 전체 <c>Total</c>, 지금 읽는 것 <c>Current</c>.
/// 외래키를 스키마 단위로 읽는 동안은 Done·Total 이 0 이고 Current 가 스키마 이름입니다.
/// </summary>
public readonly record struct ErdLoadProgress(int Done, int Total, string Current);

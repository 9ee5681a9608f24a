namespace MelraFen.Core.Report.Picker;

/// <summary>
/// 행 하나의 체크 집계 — 체크된 수, 알려진 전체 수, 아래 칸이 다 알려졌는지.
/// <see cref="AllKnown"/> 가 false 면 <see cref="Total"/> 은 아직 받지 않은 칸을 빼고 센 값이다.
/// </summary>
public readonly record struct PickerCounts(int Checked, int Total, bool AllKnown);

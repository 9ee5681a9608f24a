namespace MelraFen.Core.Report.Picker;

/// <summary>
/// 표시 필터를 바꾼 결과. 거절이 아니면 <see cref="Reason"/> 은 <see cref="PickerFilterRejectReason.None"/>.
/// </summary>
public readonly record struct PickerFilterResult(PickerFilterStatus Status, PickerFilterRejectReason Reason);

namespace MelraFen.Core.Ui;

/// <summary>보정이 한 줄 — 필드명·원본값·적용값·사유. 화면 토스트의 원천.</summary>
public sealed record FontAdjustment(
    string Field,
    string RawValue,
    string AppliedValue,
    FontAdjustReason Reason);

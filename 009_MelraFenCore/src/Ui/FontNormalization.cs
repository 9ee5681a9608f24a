namespace MelraFen.Core.Ui;

/// <summary>★ 정규화 결과 — 보정된 값 + 보정 내역. *Notes* 가 비면 무보정.</summary>
public sealed record FontNormalization(
    FontPreferences Value,
    IReadOnlyList<FontAdjustment> Notes);

namespace MelraFen.Core.Ui;

/// <summary>적용 확정 상태 — APPLIED / APPLIED_WITH_WARNING / FALLBACK_MISSING_FONT.</summary>
public enum FontResolutionStatus
{
    /// <summary>
    /// Only FallbackMissingFont replaces the requested family with the default. AppliedWithWarning
    /// still uses the requested family.
    /// </summary>
    Applied = 0,
    AppliedWithWarning = 1,
    FallbackMissingFont = 2,
}

/// <summary>★ 적용 확정 결과 — 실제 적용 문자열 + 사유(화면 문구·이유 코드).</summary>
public sealed record FontResolution(
    string EffectiveFamily,
    FontResolutionStatus Status,
    FontAdjustReason? Reason,
    string ReasonKey);

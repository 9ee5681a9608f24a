namespace MelraFen.Core.Ui;

/// <summary>
/// 결과 pane 첫 진입 시 높이 결정의 순수 정책 모음 (UI 프레임워크에 의존하지 않는 순수 클래스).
///
/// 의도:
/// - 사용자가 저장한 높이값(FromUser=true)은 정규화 범위 안에서 그대로 존중한다.
/// - 저장값이 없을 때에만 현재 UI 스케일에 맞춘 자동 기본값(FromUser=false)을 쓴다.
/// - 이 타입은 숫자만 계산한다.
/// </summary>
public static class ResultPaneLayoutPolicy
{
    /// <summary>UI 스케일 100% 에서의 자동 기본 pane 높이(px).</summary>
    public const double BaseHeightPx = 260.0d;
    /// <summary>자동 기본 높이의 하한 — 스케일을 낮춰도 이 높이 아래로 떨어지지 않도록 한다.</summary>
    public const double MinAutoHeightPx = 160.0d;
    /// <summary>사용자 저장값 정규화 하한.</summary>
    public const double MinSavedHeightPx = 80.0d;
    /// <summary>사용자 저장값 정규화 상한 — 이상치가 화면 전체를 덮지 않도록 막는다.</summary>
    public const double MaxSavedHeightPx = 4000.0d;

    /// <summary>
    /// 현재 UI 스케일에 맞춘 자동 기본 pane 높이.
    /// </summary>
    /// <param name="uiScalePercent">UI 스케일 (50-400). 범위 밖 값은 [50, 400] 으로 클램프한다.</param>
    /// <returns>결과 영역 기본 높이(px) = max(MinAutoHeightPx, round(BaseHeightPx × min(1, scale/100))).</returns>
    public static double AutoHeightFor(int uiScalePercent)
    {
        // Inputs below 50 or above 400 are clamped to that range before scaling.
        var clamped = Math.Clamp(uiScalePercent, FontPolicy.MinUiScalePercent, FontPolicy.MaxUiScalePercent);
        // The scale is capped at 1, so UI scales above 100% never make the pane taller than
        // BaseHeightPx.
        var scale = Math.Min(1.0d, clamped / 100.0d);
        // For example, 75% gives 195 and 150% gives 260. 50% gives 130, which is raised to 160.
        return Math.Max(MinAutoHeightPx, Math.Round(BaseHeightPx * scale));
    }

    /// <summary>
    /// 저장값이 있으면 사용자 높이로, 없거나 ≤0 이면 현재 UI 스케일의 자동 기본값으로 pane 높이를 정한다.
    /// </summary>
    /// <param name="uiScalePercent">현재 UI 스케일.</param>
    /// <param name="savedPx">저장소에서 읽은 사용자 높이 — 양수이면 정규화해 쓰고, 음수/0 이면 미설정으로 본다.</param>
    /// <returns>저장값(사용자)이 있으면 정규화된 그 값 (FromUser=true), 없으면 자동 기본값 (FromUser=false).</returns>
    public static ResultPaneHeight Decide(int uiScalePercent, int savedPx)
    {
        // A zero result is the only "unset" signal. Any positive saved value is clamped to at
        // least MinSavedHeightPx, so it can never turn into zero.
        var normalizedSaved = NormalizeSaved(savedPx, out _);
        if (normalizedSaved <= 0)
        {
            return new ResultPaneHeight(AutoHeightFor(uiScalePercent), FromUser: false);
        }

        // A saved height is used as is and is not adjusted for the current UI scale.
        return new ResultPaneHeight(normalizedSaved, FromUser: true);
    }

    /// <summary>
    /// 저장값 정규화 — ≤0 은 "미설정"(0 반환), [MinSavedHeightPx, MaxSavedHeightPx] 범위면 그대로 반환,
    /// 범위를 벗어나면 하한/상한으로 클램프하고 changed=true 로 알린다.
    /// </summary>
    /// <param name="rawPx">저장소에서 읽은 원본 픽셀값(≤0 포함).</param>
    /// <param name="changed">클램프로 값이 바뀌었는지 여부.</param>
    /// <returns>정규화된 픽셀값(0 = 미설정).</returns>
    public static int NormalizeSaved(int rawPx, out bool changed)
    {
        changed = false;
        if (rawPx <= 0)
        {
            return 0;
        }

        if (rawPx < MinSavedHeightPx)
        {
            changed = true;
            // The bounds are whole numbers, so the int cast is exact.
            return (int)MinSavedHeightPx;
        }

        if (rawPx > MaxSavedHeightPx)
        {
            changed = true;
            return (int)MaxSavedHeightPx;
        }

        return rawPx;
    }

    /// <summary>
    /// 현재 창 가용 높이에 맞춰 pane 후보 높이(px)를 위에서 클램프한다 — 후보값을 "줄이기만" 한다.
    /// 상한은 가용 높이 − 최소 편집 영역 − 구분선 여백이며, 이 상한은 MinSavedHeightPx 아래로 내려가지 않는다.
    /// availableHeightPx≤0(아직 측정 안 됨)은 클램프하지 않고 입력 그대로 반환.
    /// </summary>
    /// <param name="desiredPx">원하는 pane 높이(px).</param>
    /// <param name="availableHeightPx">pane 이 채울 수 있는 가용 높이(px, 호출자가 계산).</param>
    /// <param name="editorMinPx">편집 영역 최소 높이(px).</param>
    /// <param name="splitterPx">그리드 구분선 등 여유 여백(px).</param>
    /// <returns>클램프된 높이(px).</returns>
    public static double ClampToViewport(double desiredPx, double availableHeightPx, double editorMinPx = 120.0d, double splitterPx = 4.0d)
    {
        if (availableHeightPx <= 0.0d)
        {
            // 측정 전 — 클램프할 기준이 없으므로 원본 그대로 둔다.
            return desiredPx;
        }

        // For example, an available height of 500 gives a cap of 500 - 120 - 4 = 376.
        var maxPx = availableHeightPx - editorMinPx - splitterPx;
        // In a very small window the floor can exceed the available space. For example, 150
        // available gives a cap of 26, which is raised to 80.
        if (maxPx < MinSavedHeightPx) maxPx = MinSavedHeightPx;

        // Min only ever lowers desiredPx and never raises a small value.
        return Math.Min(desiredPx, maxPx);
    }
}

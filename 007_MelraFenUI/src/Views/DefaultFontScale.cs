using MelraFen.Core.Ui;

namespace MelraFen.UI.Views;

/// <summary>
/// 기본 배율(100%)에서의 글꼴 토큰 값. 창 크기를 현재 글꼴 배율에 맞춰 늘릴 때 기준으로 쓴다.
/// </summary>
public static class DefaultFontScale
{
    /// <summary>기본 배율의 FsUi_Base (본문 UI 글자 크기, pt).</summary>
    public static double UiBase { get; } = FontPolicy.ComputeTokens(FontPolicy.RestoreDefaults())["FsUi_Base"];
}

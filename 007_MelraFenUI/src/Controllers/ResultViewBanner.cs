/*
 * Two plain holders that group the result view's controls so they can be passed around as one
 * object: the banner (badge, info text, find box with result, previous and next buttons, back and
 * retry buttons) and the view-mode toggles. Every property is init-only and starts as null!, so it
 * must be set in the object initializer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MelraFen.UI.Controllers;

/// <summary>결과창 안내 배너 번들.</summary>
public sealed class ResultViewBanner
{
    public FrameworkElement Root { get; init; } = null!;
    public TextBlock Badge { get; init; } = null!;
    public TextBlock Info { get; init; } = null!;
    public TextBox FindBox { get; init; } = null!;
    public TextBlock FindResult { get; init; } = null!;
    public Button PrevButton { get; init; } = null!;
    public Button NextButton { get; init; } = null!;
    public Button BackButton { get; init; } = null!;
    public Button RetryButton { get; init; } = null!;
}

/// <summary>결과창 뷰 토글 번들.</summary>
public sealed class ResultViewToolbar
{
    /// <summary>
    /// The four toggles are independent properties; nothing here keeps them mutually exclusive.
    /// </summary>
    public ToggleButton Normal { get; init; } = null!;
    public ToggleButton Record { get; init; } = null!;
    public ToggleButton Transpose { get; init; } = null!;
    /// <summary>
    /// 		세로전치 토글.
    /// </summary>
    public ToggleButton Flip { get; init; } = null!;
}

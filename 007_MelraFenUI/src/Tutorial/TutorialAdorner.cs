/*
 * Draws one tutorial step over the adorned element: a dim overlay across its whole area, a gold
 * rounded frame around the anchor when it can be located, and a bubble with the step's order,
 * title and body. Fonts are looked up in application resources on every render, with a fixed
 * fallback. The constructor subscribes to the static FontManager.FontsChanged event to trigger
 * repaints, so the owner must call Detach when removing the adorner or the event keeps it
 * referenced.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Tutorial;

// 튜토리얼 단계를 시각적으로 표시하는 Adorner - 앵커 요소 강조 + 설명 버블.
// 오버레이 배경, 앵커 테두리, 단계 번호/제목/본문을 직접 그린다(클릭 통과 IsHitTestVisible=false).
// 글꼴은 Application 리소스의 UiFontFamily/FsUi_L/FsUi_M을 조회하고, 글꼴 변경 시 다시 그린다.
public class TutorialAdorner : Adorner
{
    // Pen/Brush는 정적 필드로 선언해 매 OnRender마다 재할당을 방지한다.
    private static readonly Brush OverlayBrush =
        new SolidColorBrush(Color.FromArgb(140, 0, 0, 0));
    private static readonly Pen HighlightPen = new(Brushes.Gold, 2.5);
    private static readonly Brush BubbleBrush =
        new SolidColorBrush(Color.FromArgb(230, 30, 30, 60));

    private readonly TutorialStep _step;
    private readonly FrameworkElement? _anchor;

    public TutorialAdorner(UIElement adornedElement, TutorialStep step, FrameworkElement? anchor)
        : base(adornedElement)
    {
        _step = step;
        _anchor = anchor;
        IsHitTestVisible = false;  // 클릭 통과
        // Static event subscription; it is paired with Detach, which the controller calls each
        // time it removes this adorner.
        FontManager.FontsChanged += OnFontsChanged;
    }

    /// <summary>
    /// Repainting is enough because OnRender resolves the fonts again each time.
    /// </summary>
    private void OnFontsChanged(object? sender, EventArgs e) => InvalidateVisual();

    /// <summary>어댑터가 레이어에서 제거될 때 세션별 FontsChanged 구독을 해제한다.</summary>
    public void Detach() => FontManager.FontsChanged -= OnFontsChanged;

    private static (FontFamily family, double titleSize, double bodySize) ResolveFonts()
    {
        var app = Application.Current;
        // All three resources must resolve with the expected types, a FontFamily and two doubles;
        // if any is missing, or a size is stored as an int or string, the whole set falls back and
        // the warning is logged on every render.
        if (app?.TryFindResource("UiFontFamily") is FontFamily family
            && app.TryFindResource("FsUi_L") is double titleSize
            && app.TryFindResource("FsUi_M") is double bodySize)
        {
            return (family, titleSize, bodySize);
        }

        Serilog.Log.Warning("TutorialAdorner: 글꼴 토큰을 찾지 못해 기본값(Segoe UI/14/12)으로 그립니다");
        return (new FontFamily("Segoe UI"), 14d, 12d);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // RenderSize is the adorner's own size, which sets the extent of the overlay and the
        // bubble.
        var fullRect = new Rect(RenderSize);

        // 어두운 오버레이 (튜토리얼 강조)
        dc.DrawRectangle(OverlayBrush, null, fullRect);

        // 앵커 요소 강조
        var anchorRect = Rect.Empty;
        if (_anchor is not null)
        {
            try
            {
                // TranslatePoint throws when the anchor and adorned element have no common visual
                // ancestor; the catch then clears the frame, so the bubble takes the bottom
                // position.
                var pos = _anchor.TranslatePoint(new Point(0, 0), AdornedElement);
                anchorRect = new Rect(pos, _anchor.RenderSize);
                // Inflate grows each side by 8: a 100×40 anchor at (20,30) gets a 116×56 frame at
                // (12,22).
                anchorRect.Inflate(8, 8);
                dc.DrawRoundedRectangle(Brushes.Transparent, HighlightPen, anchorRect, 4, 4);
            }
            catch
            {
                anchorRect = Rect.Empty;
            }
        }

        // 설명 버블 (앵커 아래 또는 하단)
        var bubbleY = anchorRect.IsEmpty ? RenderSize.Height - 120 : Math.Min(anchorRect.Bottom + 12, RenderSize.Height - 120);
        // The bubble spans the width with a 12 px margin on each side and a fixed height of 100.
        var bubbleRect = new Rect(12, bubbleY, RenderSize.Width - 24, 100);
        dc.DrawRoundedRectangle(BubbleBrush, new Pen(Brushes.Gold, 1), bubbleRect, 8, 8);

        // 제목
        var fonts = ResolveFonts();
        var titleText = new FormattedText(
            $"[{_step.Order}] {_step.Title}", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(fonts.family, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            fonts.titleSize, Brushes.Gold, 1.25);
        var bodyText = new FormattedText(
            _step.Body, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(fonts.family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            fonts.bodySize, Brushes.White, 1.25);
        dc.DrawText(titleText, new Point(bubbleRect.X + 12, bubbleRect.Y + 10));
        // The body is drawn 24 px below the title origin, leaving room for one title line.
        dc.DrawText(bodyText, new Point(bubbleRect.X + 12, bubbleRect.Y + 34));
    }
}

// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// Draws the line numbers of the visible lines beside the editor's TextBox.

using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>
/// Draws 1-based numbers, right-aligned and at 55% opacity, beside each visible line of the
/// editor's TextBox; its width fits as many nines as the line count has digits, at least two, plus
/// 12.
/// </summary>
internal sealed class LineNumberMargin : FrameworkElement
{
    private readonly TextArea _textArea;

    public LineNumberMargin(TextArea textArea) => _textArea = textArea;

    protected override Size MeasureOverride(Size availableSize)
    {
        var digits = Math.Max(2, _textArea.Document.LineCount.ToString(CultureInfo.InvariantCulture).Length);
        return new Size(Format(new string('9', digits)).Width + 12, 0);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var box = _textArea.TextBox;
        var first = box.GetFirstVisibleLineIndex();
        var last = box.GetLastVisibleLineIndex();
        if (first < 0 || last < first)
            return;

        dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        dc.PushOpacity(0.55);
        for (var i = first; i <= last && i < box.LineCount; i++)
        {
            var start = box.GetCharacterIndexFromLineIndex(i);
            if (start < 0)
                continue;
            var rect = box.GetRectFromCharacterIndex(start);
            if (rect.IsEmpty)
                continue;
            var text = Format((i + 1).ToString(CultureInfo.InvariantCulture));
            dc.DrawText(text, new Point(ActualWidth - 6 - text.Width, rect.Top));
        }
        dc.Pop();
        dc.Pop();
    }

    private FormattedText Format(string text)
    {
        var box = _textArea.TextBox;
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(box.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            box.FontSize, box.Foreground ?? Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }
}

// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// TextView: lies behind the editor's TextBox and draws the current-line highlight and the background
// renderers there, at the TextBox's character positions. Maps view points to text positions.

using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Rendering;

public class TextView : FrameworkElement
{
    private readonly TextArea _textArea;
    private Brush? _currentLineBackground;
    private Pen? _currentLineBorder;

    internal TextView(TextArea textArea)
    {
        _textArea = textArea;
        ClipToBounds = true;
        IsHitTestVisible = false;
        var renderers = new ObservableCollection<IBackgroundRenderer>();
        renderers.CollectionChanged += (_, _) => InvalidateVisual();
        BackgroundRenderers = renderers;
        textArea.Options.PropertyChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>Raised when the editor is given another document.</summary>
    public event EventHandler? DocumentChanged;

    public TextDocument Document => _textArea.Document;

    public IList<IBackgroundRenderer> BackgroundRenderers { get; }

    public Brush? CurrentLineBackground
    {
        get => _currentLineBackground;
        set { _currentLineBackground = value; InvalidateVisual(); }
    }

    public Pen? CurrentLineBorder
    {
        get => _currentLineBorder;
        set { _currentLineBorder = value; InvalidateVisual(); }
    }

    /// <summary>How far the text is scrolled.</summary>
    public Vector ScrollOffset => new(_textArea.TextBox.HorizontalOffset, _textArea.TextBox.VerticalOffset);

    /// <summary>Draws everything again, line numbers included.</summary>
    public void Redraw() => _textArea.Redraw();

    public void InvalidateLayer(KnownLayer knownLayer) => InvalidateVisual();

    /// <summary>Nothing to do here: the TextBox keeps its own lines laid out.</summary>
    public void EnsureVisualLines()
    {
    }

    /// <summary>
    /// The text position at or nearest before <paramref name="visualPosition"/>, a point in document
    /// coordinates (view point plus <see cref="ScrollOffset"/>); null when there is none.
    /// </summary>
    public TextViewPosition? GetPositionFloor(Point visualPosition)
    {
        var point = visualPosition - ScrollOffset;
        var index = _textArea.TextBox.GetCharacterIndexFromPoint(point, snapToText: true);
        if (index < 0 || index > Document.TextLength)
            return null;
        return new TextViewPosition(Document.GetLocation(index));
    }

    internal void RaiseDocumentChanged() => DocumentChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>One rectangle per visible line part of <paramref name="segment"/>, in view coordinates.</summary>
    internal IEnumerable<Rect> GetRectsForSegment(ISegment segment)
    {
        var box = _textArea.TextBox;
        var document = Document;
        var start = Math.Clamp(segment.Offset, 0, document.TextLength);
        var end = Math.Clamp(segment.EndOffset, start, document.TextLength);
        var first = box.GetFirstVisibleLineIndex();
        var last = box.GetLastVisibleLineIndex();
        if (first < 0 || last < first)
            yield break;

        var firstLine = Math.Max(document.GetLineByOffset(start).LineNumber, first + 1);
        var lastLine = Math.Min(document.GetLineByOffset(end).LineNumber, last + 1);
        for (var number = firstLine; number <= lastLine && number <= document.LineCount; number++)
        {
            var line = document.GetLineByNumber(number);
            var partStart = Math.Max(start, line.Offset);
            var partEnd = Math.Min(end, line.EndOffset);
            var startRect = box.GetRectFromCharacterIndex(partStart);
            var endRect = box.GetRectFromCharacterIndex(partEnd);
            if (startRect.IsEmpty || endRect.IsEmpty)
                continue;
            var width = endRect.Left - startRect.Left;
            // A segment running on past the line end also covers the line break: show a little of it.
            if (end > line.EndOffset)
                width += startRect.Height / 3;
            if (width > 0)
                yield return new Rect(startRect.Left, startRect.Top, width, startRect.Height);
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_textArea.Options.HighlightCurrentLine && (_currentLineBackground != null || _currentLineBorder != null))
        {
            var line = Document.GetLineByOffset(Math.Min(_textArea.CaretOffset, Document.TextLength));
            var rect = _textArea.TextBox.GetRectFromCharacterIndex(line.Offset);
            if (!rect.IsEmpty)
                drawingContext.DrawRectangle(_currentLineBackground, _currentLineBorder,
                    new Rect(0, rect.Top, Math.Max(0, ActualWidth - 1), rect.Height));
        }

        foreach (var renderer in BackgroundRenderers.OrderBy(r => r.Layer).ToList())
            renderer.Draw(this, drawingContext);
    }
}

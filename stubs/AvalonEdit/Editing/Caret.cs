// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// The caret of a TextArea: its offset and 1-based line/column, and an event when it moves.

using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Editing;

public sealed class Caret
{
    private readonly TextArea _textArea;

    internal Caret(TextArea textArea) => _textArea = textArea;

    /// <summary>Raised when the caret offset changes (typing, clicks, arrow keys or code).</summary>
    public event EventHandler? PositionChanged;

    public int Offset
    {
        get => _textArea.CaretOffset;
        set => _textArea.SetCaretOffset(value);
    }

    public TextLocation Location => _textArea.Document.GetLocation(Math.Min(Offset, _textArea.Document.TextLength));
    public int Line => Location.Line;

    internal void RaisePositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);
}

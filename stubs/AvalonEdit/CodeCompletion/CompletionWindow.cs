// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// CompletionWindow: a borderless window under the caret showing a CompletionList. While it is open the
// editor keeps the keyboard: Up/Down/PageUp/PageDown move the selection, Enter/Tab insert the selected
// entry, Escape closes; typing narrows the list. The entry replaces the segment from StartOffset (the
// start of the word before the caret when the window opened) to the caret. It closes when the caret
// leaves that segment or the editor loses the keyboard.

using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

public class CompletionWindow : Window
{
    private readonly TextArea _textArea;
    private bool _closed;

    public CompletionWindow(TextArea textArea)
    {
        _textArea = textArea ?? throw new ArgumentNullException(nameof(textArea));
        CompletionList = new CompletionList();
        Content = CompletionList;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        ShowActivated = false;
        Owner = GetWindow(textArea);

        var document = textArea.Document;
        EndOffset = textArea.Caret.Offset;
        StartOffset = WordStart(document, EndOffset);
        PlaceAtCaret();

        CompletionList.InsertionRequested += (_, e) => Insert(e);
        _textArea.TextBox.PreviewKeyDown += TextBox_PreviewKeyDown;
        _textArea.TextBox.LostKeyboardFocus += TextBox_LostKeyboardFocus;
        _textArea.Caret.PositionChanged += Caret_PositionChanged;
        // A click into the list activates this window; keys typed there work as in the editor.
        PreviewKeyDown += (_, e) => TextBox_PreviewKeyDown(this, e);
        Deactivated += (_, _) => CloseWindow();
        Loaded += (_, _) => CompletionList.SelectItem(TypedText());
    }

    public CompletionList CompletionList { get; }

    /// <summary>Start of the text the chosen entry replaces.</summary>
    public int StartOffset { get; set; }

    /// <summary>End of the text the chosen entry replaces (follows the caret while typing).</summary>
    public int EndOffset { get; set; }

    private void Insert(EventArgs e)
    {
        var item = CompletionList.SelectedItem;
        var document = _textArea.Document;
        var start = Math.Clamp(StartOffset, 0, document.TextLength);
        var end = Math.Clamp(EndOffset, start, document.TextLength);
        CloseWindow();
        item?.Complete(_textArea, new TextSegment { StartOffset = start, EndOffset = end }, e);
    }

    private void Caret_PositionChanged(object? sender, EventArgs e)
    {
        var caret = _textArea.Caret.Offset;
        if (caret < StartOffset || caret > WordEnd(_textArea.Document, StartOffset))
        {
            CloseWindow();
            return;
        }
        EndOffset = caret;
        CompletionList.SelectItem(TypedText());
    }

    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down: CompletionList.MoveSelection(1); break;
            case Key.Up: CompletionList.MoveSelection(-1); break;
            case Key.PageDown: CompletionList.MoveSelection(8); break;
            case Key.PageUp: CompletionList.MoveSelection(-8); break;
            case Key.Escape: CloseWindow(); break;
            case Key.Enter:
            case Key.Tab:
                if (Keyboard.Modifiers != ModifierKeys.None || CompletionList.SelectedItem == null)
                {
                    CloseWindow();
                    return;
                }
                CompletionList.RequestInsertion(e);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Clicking into the list moves the keyboard into this window: stay open then.
        if (e.NewFocus is DependencyObject target && (ReferenceEquals(target, this) || IsAncestorOf(target)))
            return;
        CloseWindow();
    }

    private void CloseWindow()
    {
        if (_closed)
            return;
        var refocus = IsActive;
        Close();
        if (refocus)
            _textArea.TextBox.Focus();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        _closed = true;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _textArea.TextBox.PreviewKeyDown -= TextBox_PreviewKeyDown;
        _textArea.TextBox.LostKeyboardFocus -= TextBox_LostKeyboardFocus;
        _textArea.Caret.PositionChanged -= Caret_PositionChanged;
        base.OnClosed(e);
    }

    private string TypedText()
    {
        var document = _textArea.Document;
        var start = Math.Clamp(StartOffset, 0, document.TextLength);
        var end = Math.Clamp(EndOffset, start, document.TextLength);
        return document.GetText(start, end - start);
    }

    private void PlaceAtCaret()
    {
        var box = _textArea.TextBox;
        var source = PresentationSource.FromVisual(box);
        if (source?.CompositionTarget == null)
            return;
        var rect = box.GetRectFromCharacterIndex(Math.Min(_textArea.Caret.Offset, box.Text.Length));
        if (rect.IsEmpty)
            return;
        var screen = box.PointToScreen(new Point(rect.Left, rect.Bottom));
        var dip = source.CompositionTarget.TransformFromDevice.Transform(screen);
        Left = dip.X;
        Top = dip.Y;
        WindowStartupLocation = WindowStartupLocation.Manual;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    private static int WordStart(TextDocument document, int offset)
    {
        while (offset > 0 && IsWordChar(document.GetCharAt(offset - 1)))
            offset--;
        return offset;
    }

    private static int WordEnd(TextDocument document, int offset)
    {
        offset = Math.Clamp(offset, 0, document.TextLength);
        while (offset < document.TextLength && IsWordChar(document.GetCharAt(offset)))
            offset++;
        return offset;
    }
}

// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// TextArea: the editing surface of a TextEditor. A WPF TextBox takes the typing; every edit made there is
// written into the TextDocument, and every edit made through the document is shown in the TextBox (keeping
// caret, selection and scroll position). Behind the TextBox lies the TextView (current line, background
// renderers), beside it the line-number margin. Reports caret moves, selection changes and typed text.

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public class TextArea : ContentControl
{
    private TextDocument _document = new();
    private bool _syncing;
    // With a selection, the TextBox does not say at which end its caret is; AvalonEdit callers expect the end
    // unless they put the caret on the start.
    private bool _caretAtSelectionStart;
    private int _lastCaret;
    private (int Start, int Length) _lastSelection;

    internal TextArea(TextEditorOptions options)
    {
        Options = options;
        Focusable = false;
        Caret = new Caret(this);

        TextBox = new EditorTextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsUndoEnabled = false, // undo/redo is the document's UndoStack
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            AllowDrop = true,
        };
        TextBox.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
        TextBox.SetBinding(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty,
            new Binding(nameof(Foreground)) { Source = this });

        TextView = new TextView(this);
        LineNumbers = new LineNumberMargin(this);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.SetBinding(Panel.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        // The TextBox comes first so it is laid out before the views that read its character positions;
        // the TextView is drawn behind it (lower ZIndex) and shows through its transparent background.
        Grid.SetColumn(TextBox, 1);
        Panel.SetZIndex(TextBox, 1);
        Grid.SetColumn(TextView, 1);
        Panel.SetZIndex(TextView, 0);
        Grid.SetColumn(LineNumbers, 0);
        grid.Children.Add(TextBox);
        grid.Children.Add(TextView);
        grid.Children.Add(LineNumbers);
        Content = grid;

        TextBox.TextChanged += TextBox_TextChanged;
        TextBox.SelectionChanged += (_, _) =>
        {
            if (_syncing)
                return;
            _caretAtSelectionStart = false;
            // A selection change that comes before the TextBox's TextChanged is reported once the
            // document holds the new text.
            if (TextBox.Text.Length != _document.TextLength)
                return;
            NotifyCaretAndSelection();
        };
        TextBox.PreviewTextInput += (_, e) => TextEntering?.Invoke(this, e);
        TextBox.AddHandler(TextInputEvent, new TextCompositionEventHandler((_, e) => TextEntered?.Invoke(this, e)), true);
        TextBox.PreviewKeyDown += TextBox_PreviewKeyDown;
        TextBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => Redraw()));

        _document.Changed += Document_Changed;
    }

    public TextDocument Document
    {
        get => _document;
        set
        {
            value ??= new TextDocument();
            if (ReferenceEquals(value, _document))
                return;
            _document.Changed -= Document_Changed;
            _document = value;
            _document.Changed += Document_Changed;
            _syncing = true;
            try
            {
                TextBox.Text = _document.Text;
                TextBox.Select(0, 0);
            }
            finally
            {
                _syncing = false;
            }
            _caretAtSelectionStart = false;
            TextView.RaiseDocumentChanged();
            LineNumbers.InvalidateMeasure();
            NotifyCaretAndSelection();
            Redraw();
        }
    }

    public TextView TextView { get; }
    public Caret Caret { get; }
    public TextEditorOptions Options { get; }

    /// <summary>Raised when the selected range changes.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>Raised before typed text goes into the document; handling it stops the input.</summary>
    public event TextCompositionEventHandler? TextEntering;

    /// <summary>Raised after typed text went into the document.</summary>
    public event TextCompositionEventHandler? TextEntered;

    /// <summary>Drops the selection; the caret stays where it is.</summary>
    public void ClearSelection()
    {
        if (TextBox.SelectionLength == 0)
            return;
        TextBox.Select(CaretOffset, 0);
    }

    internal EditorTextBox TextBox { get; }
    internal LineNumberMargin LineNumbers { get; }

    internal int SelectionStart => TextBox.SelectionStart;
    internal int SelectionLength => TextBox.SelectionLength;

    internal int CaretOffset
    {
        get
        {
            var start = TextBox.SelectionStart;
            var length = TextBox.SelectionLength;
            return length > 0 && !_caretAtSelectionStart ? start + length : start;
        }
    }

    internal void SetCaretOffset(int offset)
    {
        offset = Math.Clamp(offset, 0, _document.TextLength);
        var start = TextBox.SelectionStart;
        var length = TextBox.SelectionLength;
        // Putting the caret on either end of the selection keeps the selection, as in AvalonEdit.
        if (length > 0 && (offset == start || offset == start + length))
        {
            _caretAtSelectionStart = offset == start;
            NotifyCaretAndSelection();
            return;
        }
        TextBox.Select(offset, 0);
    }

    internal void Select(int start, int length)
    {
        start = Math.Clamp(start, 0, _document.TextLength);
        length = Math.Clamp(length, 0, _document.TextLength - start);
        TextBox.Select(start, length);
    }

    internal void Redraw()
    {
        TextView.InvalidateVisual();
        LineNumbers.InvalidateVisual();
    }

    // Typing, pasting, cutting or dropping in the TextBox: write the same change into the document.
    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing)
            return;
        var oldText = _document.Text;
        var newText = TextBox.Text;
        int offset, removed, added;
        var change = e.Changes.Count == 1 ? e.Changes.First() : null;
        if (change != null && change.Offset + change.RemovedLength <= oldText.Length
            && oldText.Length - change.RemovedLength + change.AddedLength == newText.Length)
        {
            (offset, removed, added) = (change.Offset, change.RemovedLength, change.AddedLength);
        }
        else
        {
            // Several changes at once: take the span between the common start and the common end.
            var prefix = 0;
            var max = Math.Min(oldText.Length, newText.Length);
            while (prefix < max && oldText[prefix] == newText[prefix])
                prefix++;
            var suffix = 0;
            while (suffix < max - prefix && oldText[oldText.Length - 1 - suffix] == newText[newText.Length - 1 - suffix])
                suffix++;
            (offset, removed, added) = (prefix, oldText.Length - prefix - suffix, newText.Length - prefix - suffix);
        }

        _syncing = true;
        try
        {
            _document.Replace(offset, removed, newText.Substring(offset, added));
        }
        finally
        {
            _syncing = false;
        }
        AfterTextChange();
        NotifyCaretAndSelection();
    }

    // An edit made through the document (code, undo/redo): show it in the TextBox.
    private void Document_Changed(object? sender, DocumentChangeEventArgs e)
    {
        if (_syncing)
            return;
        var caret = CaretOffset;
        var selStart = TextBox.SelectionStart;
        var selEnd = selStart + TextBox.SelectionLength;
        var horizontal = TextBox.HorizontalOffset;
        var vertical = TextBox.VerticalOffset;

        _syncing = true;
        try
        {
            TextBox.Text = _document.Text;
            var newStart = e.GetNewOffset(selStart, AnchorMovementType.AfterInsertion);
            var newEnd = e.GetNewOffset(selEnd, AnchorMovementType.BeforeInsertion);
            if (selEnd > selStart && newEnd > newStart)
            {
                TextBox.Select(newStart, newEnd - newStart);
            }
            else
            {
                TextBox.Select(e.GetNewOffset(caret, AnchorMovementType.AfterInsertion), 0);
                _caretAtSelectionStart = false;
            }
            TextBox.ScrollToHorizontalOffset(horizontal);
            TextBox.ScrollToVerticalOffset(vertical);
        }
        finally
        {
            _syncing = false;
        }
        AfterTextChange();
        NotifyCaretAndSelection();
    }

    private void AfterTextChange()
    {
        LineNumbers.InvalidateMeasure();
        Redraw();
    }

    private void NotifyCaretAndSelection()
    {
        var selection = (TextBox.SelectionStart, TextBox.SelectionLength);
        var caret = CaretOffset;
        var selectionChanged = selection != _lastSelection;
        var caretChanged = caret != _lastCaret;
        _lastSelection = selection;
        _lastCaret = caret;
        if (selectionChanged)
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        if (caretChanged)
            Caret.RaisePositionChanged();
        if (selectionChanged || caretChanged)
            TextView.InvalidateVisual();
    }

    // Undo and redo go to the document's UndoStack (the TextBox keeps none).
    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control || TextBox.IsReadOnly)
            return;
        if (e.Key == Key.Z)
        {
            _document.UndoStack.Undo();
            e.Handled = true;
        }
        else if (e.Key == Key.Y)
        {
            _document.UndoStack.Redo();
            e.Handled = true;
        }
    }
}

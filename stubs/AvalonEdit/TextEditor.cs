// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// TextEditor: the editor control. It shows a TextArea (a WPF TextBox over a TextDocument) and offers the
// document's text, caret, selection, undo/redo, clipboard and scrolling through one surface. Syntax
// highlighting definitions are kept but not drawn (a TextBox shows one colour).

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

[ContentProperty(nameof(Text))]
public class TextEditor : ContentControl
{
    public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(
        nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor),
        new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).TextArea.LineNumbers.Visibility =
            (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
        nameof(IsReadOnly), typeof(bool), typeof(TextEditor),
        new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).TextArea.TextBox.IsReadOnly = (bool)e.NewValue));

    public TextEditor()
    {
        Options = new TextEditorOptions();
        TextArea = new TextArea(Options);
        TextArea.LineNumbers.Visibility = Visibility.Collapsed;
        TextArea.SetBinding(BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        // Right-clicking the text opens the editor's ContextMenu (the TextBox's own menu only when there is none).
        TextArea.TextBox.SetBinding(ContextMenuProperty, new Binding(nameof(ContextMenu)) { Source = this });
        Content = TextArea;
        // Focus given to the editor goes on to its TextBox; Tab moves straight into the TextBox.
        IsTabStop = false;
        AllowDrop = true;
        TextArea.Document.TextChanged += Document_TextChanged;
    }

    /// <summary>Raised after every change of the text.</summary>
    public event EventHandler? TextChanged;

    public TextArea TextArea { get; }
    public TextEditorOptions Options { get; }

    public bool ShowLineNumbers
    {
        get => (bool)GetValue(ShowLineNumbersProperty);
        set => SetValue(ShowLineNumbersProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    /// <summary>The highlighting definition in use (kept for callers; the TextBox does not colour text).</summary>
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public TextDocument Document
    {
        get => TextArea.Document;
        set
        {
            var old = TextArea.Document;
            if (ReferenceEquals(old, value))
                return;
            old.TextChanged -= Document_TextChanged;
            TextArea.Document = value;
            TextArea.Document.TextChanged += Document_TextChanged;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The whole text. Setting it replaces the text, clears the undo history and puts the caret at the start.</summary>
    public string Text
    {
        get => Document.Text;
        set
        {
            Document.Text = value ?? string.Empty;
            Document.UndoStack.ClearAll();
            TextArea.SetCaretOffset(0);
        }
    }

    public int CaretOffset
    {
        get => TextArea.Caret.Offset;
        set => TextArea.Caret.Offset = value;
    }

    public int SelectionStart => TextArea.SelectionStart;
    public int SelectionLength => TextArea.SelectionLength;

    /// <summary>The selected text; setting it replaces the selection (or inserts at the caret).</summary>
    public string SelectedText
    {
        get => Document.GetText(SelectionStart, SelectionLength);
        set
        {
            var start = SelectionStart;
            var text = value ?? string.Empty;
            Document.Replace(start, SelectionLength, text);
            TextArea.Select(start, text.Length);
        }
    }

    public bool CanUndo => Document.UndoStack.CanUndo;
    public bool CanRedo => Document.UndoStack.CanRedo;

    public bool Undo() => !IsReadOnly && Document.UndoStack.Undo();
    public bool Redo() => !IsReadOnly && Document.UndoStack.Redo();

    public void Select(int start, int length) => TextArea.Select(start, length);
    public void SelectAll() => TextArea.Select(0, Document.TextLength);

    public void Cut() => TextArea.TextBox.Cut();
    public void Copy() => TextArea.TextBox.Copy();
    public void Paste() => TextArea.TextBox.Paste();

    /// <summary>Scrolls so that the 1-based <paramref name="line"/> is visible.</summary>
    public void ScrollToLine(int line)
    {
        var box = TextArea.TextBox;
        if (box.LineCount <= 0)
            return;
        box.ScrollToLine(Math.Clamp(line - 1, 0, box.LineCount - 1));
    }

    /// <summary>The text position under <paramref name="point"/> (relative to the editor), or null when it is on no text.</summary>
    public TextViewPosition? GetPositionFromPoint(Point point)
    {
        var box = TextArea.TextBox;
        var index = box.GetCharacterIndexFromPoint(TranslatePoint(point, box), snapToText: false);
        if (index < 0 || index > Document.TextLength)
            return null;
        return new TextViewPosition(Document.GetLocation(index));
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this))
        {
            TextArea.TextBox.Focus();
            e.Handled = true;
        }
    }

    private void Document_TextChanged(object? sender, EventArgs e) => TextChanged?.Invoke(this, e);
}

// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// SearchPanel: a small find bar over the top right of an editor. Ctrl+F opens it (filled with the
// selection), Enter / F3 find the next match, Shift+Enter / Shift+F3 the previous one (case-insensitive,
// wrapping around), Escape closes it. A match is selected and scrolled into view.

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Search;

public class SearchPanel
{
    private const double PanelWidth = 260;
    private readonly TextEditor _editor;
    private readonly Popup _popup;
    private readonly TextBox _searchBox;

    private SearchPanel(TextEditor editor)
    {
        _editor = editor;
        _searchBox = new TextBox { Width = 170, Margin = new Thickness(0, 0, 4, 0) };
        var previous = new Button { Content = "▲", Padding = new Thickness(4, 0, 4, 0), ToolTip = "Shift+F3" };
        var next = new Button { Content = "▼", Padding = new Thickness(4, 0, 4, 0), ToolTip = "F3" };
        var close = new Button { Content = "✕", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(4, 0, 0, 0) };
        previous.Click += (_, _) => FindNext(forward: false);
        next.Click += (_, _) => FindNext(forward: true);
        close.Click += (_, _) => Close();

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(_searchBox);
        bar.Children.Add(previous);
        bar.Children.Add(next);
        bar.Children.Add(close);
        // The find bar is shown in a Popup placed relative to the editor, while AvalonEdit's
        // SearchPanel is a control placed in the editor's adorner layer.
        _popup = new Popup
        {
            Child = new Border
            {
                Child = bar,
                Padding = new Thickness(4),
                BorderThickness = new Thickness(1),
                BorderBrush = SystemColors.ActiveBorderBrush,
                Background = SystemColors.ControlBrush,
            },
            PlacementTarget = editor,
            Placement = PlacementMode.Relative,
            StaysOpen = true,
        };

        _searchBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.F3)
            {
                FindNext(forward: Keyboard.Modifiers != ModifierKeys.Shift);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
        editor.PreviewKeyDown += Editor_PreviewKeyDown;
        editor.Unloaded += (_, _) => _popup.IsOpen = false;
    }

    /// <summary>Adds a find bar to <paramref name="editor"/>.</summary>
    public static SearchPanel Install(TextEditor editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        return new SearchPanel(editor);
    }

    /// <summary>Text searched for.</summary>
    public string SearchPattern
    {
        get => _searchBox.Text;
        set => _searchBox.Text = value ?? string.Empty;
    }

    public void Open()
    {
        if (_editor.SelectionLength > 0 && !_editor.SelectedText.Contains('\n'))
            SearchPattern = _editor.SelectedText;
        _popup.HorizontalOffset = Math.Max(0, _editor.ActualWidth - PanelWidth - 20);
        _popup.VerticalOffset = 0;
        _popup.IsOpen = true;
        _searchBox.Focus();
        _searchBox.SelectAll();
    }

    public void Close()
    {
        if (!_popup.IsOpen)
            return;
        _popup.IsOpen = false;
        _editor.Focus();
    }

    /// <summary>Selects the next (or previous) match after (before) the caret, wrapping around.</summary>
    public bool FindNext(bool forward = true)
    {
        var pattern = SearchPattern;
        var text = _editor.Document.Text;
        if (pattern.Length == 0 || text.Length == 0)
            return false;

        int index;
        if (forward)
        {
            // From just after the start of the current match (or from the caret) onwards.
            var from = _editor.SelectionLength > 0 ? _editor.SelectionStart + 1 : _editor.CaretOffset;
            // Matching here is only plain text with an ordinal, case-insensitive comparison.
            // AvalonEdit's search panel also offers case-sensitive, whole-word and
            // regular-expression matching, and it marks every match in the text instead of only
            // selecting one.
            index = text.IndexOf(pattern, Math.Min(from, text.Length), StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                index = text.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            var from = _editor.SelectionStart - 1;
            index = from >= 0 ? text.LastIndexOf(pattern, from, StringComparison.OrdinalIgnoreCase) : -1;
            if (index < 0)
                index = text.LastIndexOf(pattern, StringComparison.OrdinalIgnoreCase);
        }
        if (index < 0)
            return false;

        _editor.Select(index, pattern.Length);
        _editor.ScrollToLine(_editor.Document.GetLineByOffset(index).LineNumber);
        return true;
    }

    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Open();
            e.Handled = true;
        }
        else if (e.Key == Key.F3)
        {
            if (FindNext(forward: Keyboard.Modifiers != ModifierKeys.Shift))
                e.Handled = true;
        }
        else if (e.Key == Key.Escape && _popup.IsOpen)
        {
            Close();
            e.Handled = true;
        }
    }
}

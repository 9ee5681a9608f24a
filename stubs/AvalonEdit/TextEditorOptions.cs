// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// Editor options; the text view redraws when one changes.

using System.ComponentModel;

namespace ICSharpCode.AvalonEdit;

public class TextEditorOptions : INotifyPropertyChanged
{
    private bool _highlightCurrentLine;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Paint the caret's line with the text view's CurrentLineBackground / CurrentLineBorder.</summary>
    public bool HighlightCurrentLine
    {
        get => _highlightCurrentLine;
        set
        {
            if (_highlightCurrentLine == value)
                return;
            _highlightCurrentLine = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HighlightCurrentLine)));
        }
    }
}

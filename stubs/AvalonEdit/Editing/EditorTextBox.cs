// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// The WPF TextBox that shows and takes the editor's text.

using System.Windows;
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit.Editing;

internal sealed class EditorTextBox : TextBox
{
    // Dropped text is left to the editor's own Drop handlers (the event bubbles up to the TextEditor
    // unhandled) instead of being inserted by the TextBox.
    protected override void OnDrop(DragEventArgs e)
    {
    }
}

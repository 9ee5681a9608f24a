/*
 * Wraps one SQL completion entry for the AvalonEdit completion list. It shows its text and, when
 * chosen, replaces the segment the editor marks for completion with that text.
 */
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using System.Windows.Media;

namespace MelraFen.UI.Controls;

public class SqlCompletionData : ICompletionData
{
    public SqlCompletionData(string text, string description = "", CompletionKind kind = CompletionKind.Keyword)
    {
        Text = text;
        Description = description;
        Kind = kind;
        Image = null;
        // Keyword entries get priority 0.5 and every other kind gets 1.0, so non-keyword kinds
        // carry the higher of the two values.
        Priority = kind == CompletionKind.Keyword ? 0.5 : 1.0;
    }

    public ImageSource? Image { get; }
    public string Text { get; }
    public object Content => Text;
    public object Description { get; }
    public double Priority { get; }
    public CompletionKind Kind { get; }

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs e)
    {
        textArea.Document.Replace(completionSegment, Text);
    }
}

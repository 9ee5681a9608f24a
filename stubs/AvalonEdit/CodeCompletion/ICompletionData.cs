// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// One entry of a completion list, supplied by the caller.

using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

public interface ICompletionData
{
    /// <summary>Icon shown before the entry (may be null).</summary>
    ImageSource? Image { get; }

    /// <summary>Text matched against what has been typed.</summary>
    string Text { get; }

    /// <summary>What the list shows for the entry.</summary>
    object Content { get; }

    /// <summary>Tooltip of the entry.</summary>
    object Description { get; }

    /// <summary>Among equally good matches the entry with the highest priority is selected.</summary>
    double Priority { get; }

    /// <summary>Puts the entry into the document, replacing <paramref name="completionSegment"/>.</summary>
    void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
}

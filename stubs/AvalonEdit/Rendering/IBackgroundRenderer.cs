// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// Background renderers draw on the TextView, behind the text, in the order of their layer.

using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Rendering;

public enum KnownLayer
{
    Selection,
}

public interface IBackgroundRenderer
{
    /// <summary>The layer to draw in; lower layers are drawn first.</summary>
    KnownLayer Layer { get; }

    void Draw(TextView textView, DrawingContext drawingContext);
}

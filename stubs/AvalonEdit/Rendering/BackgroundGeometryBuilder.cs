// Stand-in for the AvalonEdit package (not served by NuGet here), not the real one.
// Builds a geometry covering text segments as shown in a TextView: one (optionally rounded) rectangle per
// visible line part of each segment added.

using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public sealed class BackgroundGeometryBuilder
{
    private readonly List<Rect> _rects = new();

    /// <summary>Round the rectangles to whole device-independent pixels.</summary>
    public bool AlignToWholePixels { get; set; }

    /// <summary>Corner radius of each rectangle.</summary>
    public double CornerRadius { get; set; }

    public void AddSegment(TextView textView, ISegment segment)
    {
        ArgumentNullException.ThrowIfNull(textView);
        ArgumentNullException.ThrowIfNull(segment);
        _rects.AddRange(textView.GetRectsForSegment(segment));
    }

    /// <summary>The geometry of everything added, or null when nothing visible was added.</summary>
    public Geometry? CreateGeometry()
    {
        if (_rects.Count == 0)
            return null;
        var group = new GeometryGroup();
        foreach (var r in _rects)
        {
            var rect = AlignToWholePixels
                ? new Rect(Math.Round(r.X), Math.Round(r.Y), Math.Round(r.Width), Math.Round(r.Height))
                : r;
            group.Children.Add(new RectangleGeometry(rect, CornerRadius, CornerRadius));
        }
        group.Freeze();
        return group;
    }
}

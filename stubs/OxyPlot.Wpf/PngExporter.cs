// Stand-in for the OxyPlot.Wpf package (not served by NuGet here), not the real one.
// PngExporter: draws an OxyPlot.Core PlotModel at Width x Height (96 dpi) with WPF and writes it as PNG.

using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OxyPlot.Wpf;

public class PngExporter
{
    /// <summary>Image width in pixels.</summary>
    public int Width { get; set; } = 600;

    /// <summary>Image height in pixels.</summary>
    public int Height { get; set; } = 400;

    /// <summary>
    /// Renders <paramref name="model"/> and writes a PNG to <paramref name="stream"/>.
    /// Where the model has no visible background the image is white.
    /// </summary>
    public void Export(IPlotModel model, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(stream);
        var width = Math.Max(1, Width);
        var height = Math.Max(1, Height);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var background = model.Background.IsVisible() ? WpfRenderContext.ToColor(model.Background) : Colors.White;
            dc.DrawRectangle(new SolidColorBrush(background), null, new Rect(0, 0, width, height));

            model.Update(true);
            var context = new WpfRenderContext(dc, pixelsPerDip: 1.0, rendersToScreen: false);
            model.Render(context, new OxyRect(0, 0, width, height));
            context.CleanUp();
        }

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
    }
}

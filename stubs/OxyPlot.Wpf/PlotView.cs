// Stand-in for the OxyPlot.Wpf package (not served by NuGet here), not the real one.
// PlotView: a WPF control that draws the OxyPlot.Core PlotModel in Model over its whole area
// (no panning, zooming or tracker). InvalidatePlot redraws it, re-reading series data on request.

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OxyPlot.Wpf;

public class PlotView : Control
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(PlotModel), typeof(PlotView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnModelChanged));

    // A new model, or InvalidatePlot(true), makes the next draw re-read the series data.
    private bool _updateDataPending = true;

    static PlotView()
    {
        BackgroundProperty.OverrideMetadata(typeof(PlotView),
            new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));
    }

    /// <summary>The plot shown by this view.</summary>
    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    /// <summary>Redraws the plot; with <paramref name="updateData"/> the series data is read again first.</summary>
    public void InvalidatePlot(bool updateData = true)
    {
        if (updateData)
            _updateDataPending = true;
        InvalidateVisual();
    }

    private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((PlotView)d)._updateDataPending = true;

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = RenderSize;
        var model = Model;
        var background = model != null && model.Background.IsVisible()
            ? new SolidColorBrush(WpfRenderContext.ToColor(model.Background))
            : Background;
        drawingContext.DrawRectangle(background, null, new Rect(size));

        if (model == null || size.Width <= 0 || size.Height <= 0)
            return;

        var plot = (IPlotModel)model;
        plot.Update(_updateDataPending);
        _updateDataPending = false;

        var context = new WpfRenderContext(drawingContext, VisualTreeHelper.GetDpi(this).PixelsPerDip, rendersToScreen: true);
        drawingContext.PushClip(new RectangleGeometry(new Rect(size)));
        plot.Render(context, new OxyRect(0, 0, size.Width, size.Height));
        context.CleanUp();
        drawingContext.Pop();
    }
}

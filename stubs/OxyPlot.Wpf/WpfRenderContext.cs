// Stand-in for the OxyPlot.Wpf package (not served by NuGet here), not the real one.
// An OxyPlot.Core render context drawing onto a WPF DrawingContext: lines, polygons, rectangles,
// ellipses, text and clipping. Shared by PlotView (on screen) and PngExporter (to a bitmap).

using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace OxyPlot.Wpf;

internal sealed class WpfRenderContext : ClippingRenderContext
{
    private const string DefaultFont = "Segoe UI";

    private readonly DrawingContext _dc;
    private readonly double _pixelsPerDip;
    private int _clipsPushed;

    public WpfRenderContext(DrawingContext dc, double pixelsPerDip, bool rendersToScreen)
    {
        _dc = dc;
        _pixelsPerDip = pixelsPerDip;
        RendersToScreen = rendersToScreen;
    }

    /// <summary>
    /// The edgeRenderingMode argument is ignored here and in the other draw methods, so edges get
    /// WPF's default antialiasing. OxyPlot.Wpf uses this argument to choose whether edges are
    /// antialiased.
    /// </summary>
    public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness,
        EdgeRenderingMode edgeRenderingMode, double[]? dashArray, LineJoin lineJoin)
    {
        var pen = CreatePen(stroke, thickness, dashArray, lineJoin);
        if (pen == null || points.Count < 2)
            return;
        _dc.DrawGeometry(null, pen, CreateGeometry(points, closed: false));
    }

    public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness,
        EdgeRenderingMode edgeRenderingMode, double[]? dashArray, LineJoin lineJoin)
    {
        var brush = CreateBrush(fill);
        var pen = CreatePen(stroke, thickness, dashArray, lineJoin);
        if ((brush == null && pen == null) || points.Count < 2)
            return;
        _dc.DrawGeometry(brush, pen, CreateGeometry(points, closed: true));
    }

    public override void DrawRectangle(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness,
        EdgeRenderingMode edgeRenderingMode)
    {
        var brush = CreateBrush(fill);
        var pen = CreatePen(stroke, thickness, null, LineJoin.Miter);
        if (brush == null && pen == null)
            return;
        _dc.DrawRectangle(brush, pen, new Rect(rect.Left, rect.Top, rect.Width, rect.Height));
    }

    public override void DrawEllipse(OxyRect rect, OxyColor fill, OxyColor stroke, double thickness,
        EdgeRenderingMode edgeRenderingMode)
    {
        var brush = CreateBrush(fill);
        var pen = CreatePen(stroke, thickness, null, LineJoin.Miter);
        if (brush == null && pen == null)
            return;
        _dc.DrawEllipse(brush, pen, new Point(rect.Center.X, rect.Center.Y), rect.Width / 2, rect.Height / 2);
    }

    public override void DrawText(ScreenPoint p, string text, OxyColor fill, string? fontFamily, double fontSize,
        double fontWeight, double rotation, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
    {
        if (string.IsNullOrEmpty(text) || !fill.IsVisible())
            return;

        var formatted = CreateText(text, fontFamily, fontSize, fontWeight, CreateBrush(fill));
        if (maxSize.HasValue)
        {
            formatted.MaxTextWidth = Math.Max(1, maxSize.Value.Width);
            formatted.MaxTextHeight = Math.Max(1, maxSize.Value.Height);
            formatted.Trimming = TextTrimming.CharacterEllipsis;
        }

        var width = formatted.WidthIncludingTrailingWhitespace;
        var height = formatted.Height;
        var dx = halign switch { HorizontalAlignment.Center => -width / 2, HorizontalAlignment.Right => -width, _ => 0 };
        var dy = valign switch { VerticalAlignment.Middle => -height / 2, VerticalAlignment.Bottom => -height, _ => 0 };

        var rotated = Math.Abs(rotation) > double.Epsilon;
        if (rotated)
            _dc.PushTransform(new RotateTransform(rotation, p.X, p.Y));
        _dc.DrawText(formatted, new Point(p.X + dx, p.Y + dy));
        if (rotated)
            _dc.Pop();
    }

    public override OxySize MeasureText(string text, string? fontFamily, double fontSize, double fontWeight)
    {
        if (string.IsNullOrEmpty(text))
            return OxySize.Empty;
        var formatted = CreateText(text, fontFamily, fontSize, fontWeight, Brushes.Black);
        return new OxySize(formatted.WidthIncludingTrailingWhitespace, formatted.Height);
    }

    protected override void SetClip(OxyRect clippingRectangle)
    {
        _dc.PushClip(new RectangleGeometry(new Rect(clippingRectangle.Left, clippingRectangle.Top,
            clippingRectangle.Width, clippingRectangle.Height)));
        _clipsPushed++;
    }

    protected override void ResetClip()
    {
        for (; _clipsPushed > 0; _clipsPushed--)
            _dc.Pop();
    }

    private FormattedText CreateText(string text, string? fontFamily, double fontSize, double fontWeight, Brush? brush)
    {
        var weight = System.Windows.FontWeight.FromOpenTypeWeight((int)Math.Clamp(fontWeight <= 0 ? 400 : fontWeight, 1, 999));
        var typeface = new Typeface(new FontFamily(string.IsNullOrEmpty(fontFamily) ? DefaultFont : fontFamily),
            FontStyles.Normal, weight, FontStretches.Normal);
        return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface,
            fontSize > 0 ? fontSize : 12, brush ?? Brushes.Black, _pixelsPerDip);
    }

    private static StreamGeometry CreateGeometry(IList<ScreenPoint> points, bool closed)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(points[0].X, points[0].Y), isFilled: closed, isClosed: closed);
            for (var i = 1; i < points.Count; i++)
                ctx.LineTo(new Point(points[i].X, points[i].Y), isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();
        return geometry;
    }

    private static Brush? CreateBrush(OxyColor color)
    {
        if (!color.IsVisible())
            return null;
        var brush = new SolidColorBrush(ToColor(color));
        brush.Freeze();
        return brush;
    }

    private static Pen? CreatePen(OxyColor color, double thickness, double[]? dashArray, LineJoin lineJoin)
    {
        if (!color.IsVisible() || thickness <= 0)
            return null;
        var pen = new Pen(CreateBrush(color), thickness)
        {
            LineJoin = lineJoin switch { LineJoin.Round => PenLineJoin.Round, LineJoin.Bevel => PenLineJoin.Bevel, _ => PenLineJoin.Miter },
        };
        // OxyPlot dash lengths are multiples of the stroke thickness, as WPF dash styles are.
        if (dashArray is { Length: > 0 })
            pen.DashStyle = new DashStyle(dashArray, 0);
        pen.Freeze();
        return pen;
    }

    internal static Color ToColor(OxyColor c) => Color.FromArgb(c.A, c.R, c.G, c.B);
}

namespace MelraFen.Diagrams.Report;

/// <summary>
/// A pure, testable plan for an ERD PNG export: does the diagram's native pixel size fit a
/// portable PNG raster, and at what size. Computed from the <i>drawing</i> dimensions, not from
/// the SVG markup.
/// </summary>
/// <param name="WithinLimit">
/// <see langword="true"/> when the native raster (<c>drawing × scale</c>) fits a portable PNG:
/// no side above <see cref="ErdExportPlan.MaxPngSide"/> and an area at or below
/// <see cref="ErdExportPlan.MaxPngArea"/>.
/// </param>
/// <param name="Width"><c>drawingWidthPx × scale</c>, in CSS px.</param>
/// <param name="Height"><c>drawingHeightPx × scale</c>, in CSS px.</param>
public sealed record ErdPngSizePlan(bool WithinLimit, double Width, double Height);

/// <summary>
/// A pure, testable plan for an ERD PDF export: how many pages the drawing needs and how big a
/// page is. Computed from the <i>drawing</i> dimensions.
/// </summary>
/// <param name="PageCount">
/// The number of pages to emit, always <c>&gt;= 1</c>: <c>Columns × Rows</c>.
/// </param>
/// <param name="Columns">The horizontal tile count.</param>
/// <param name="Rows">The vertical tile count.</param>
/// <param name="PageWidthPt">
/// The width of one page, in points. A single page is exactly the width the image needs
/// (<c>drawingWidthPx × 72 / 96</c>), never a fixed A4 width. When the image is wider than
/// <see cref="ErdExportPlan.MaxPdfPageDimensionPt"/> it splits into equal tiles instead, and the
/// width is one tile's.
/// </param>
/// <param name="PageHeightPt">
/// The height of one page, in points (<c>drawingHeightPx × 72 / 96</c>), or one tile's height
/// when the image splits.
/// </param>
public sealed record ErdPdfSizePlan(
    int PageCount,
    int Columns,
    int Rows,
    double PageWidthPt,
    double PageHeightPt)
{
    /// <summary>
    /// <see langword="true"/> when the diagram needs more than one page.
    /// </summary>
    public bool Split => PageCount > 1;
}

/// <summary>
/// The pure, render-free half of ERD export planning: given <i>measured</i> drawing dimensions it
/// returns the PNG and PDF size plans the exporters need. No I/O, no rendering, no clock - so it
/// is unit-testable with no browser.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why the PDF splits.</b> When the image exceeds <see cref="MaxPdfPageDimensionPt"/> in
/// either direction the page count goes above one and the image splits across pages.
/// </para>
/// <para>
/// <b>Why PNG stays single-raster.</b> PNG has no page concept, so it keeps its
/// <see cref="MaxPngSide"/> / <see cref="MaxPngArea"/> gate.
/// </para>
/// </remarks>
public static class ErdExportPlan
{
    /// <summary>
    /// The longest side, in pixels, of a raster treated as a portable PNG.
    /// </summary>
    public const double MaxPngSide = 32767.0;

    /// <summary>
    /// The largest product of a raster's two sides, in pixels:
    /// <c>16 384</c> x <c>16 384</c>. Together with <see cref="MaxPngSide"/> this is what "portable
    /// PNG" means here.
    /// </summary>
    public const double MaxPngArea = 268_435_456.0;

    /// <summary>
    /// The largest page dimension, in points, the PDF exporter uses; a larger drawing is split
    /// into tiles no bigger than this.
    /// </summary>
    public const double MaxPdfPageDimensionPt = 5569.9;

    /// <summary>
    /// Plans a PNG export of a drawing measured at <paramref name="drawingWidthPx"/> x
    /// <paramref name="drawingHeightPx"/> CSS px at the given maximum <paramref name="scale"/>.
    /// A NaN or non-positive <paramref name="scale"/> plans at native <c>1.0</c>.
    /// </summary>
    public static ErdPngSizePlan PlanPng(int drawingWidthPx, int drawingHeightPx, double scale)
    {
        // `scale <= 0` is false for NaN, so NaN needs its own check. Without it, NaN would reach
        // the sizes and fail every limit comparison.
        if (scale <= 0 || double.IsNaN(scale))
        {
            scale = 1.0;
        }

        // The product is a double, so a large drawing at a high scale cannot overflow int. For
        // example, 4000 px at scale 2.5 gives 10000.
        var width = drawingWidthPx * scale;
        var height = drawingHeightPx * scale;

        // Both gates apply. At 20000 x 20000, each side stays under 32767, but the area of
        // 400,000,000 exceeds 268,435,456, so the plan is not within the limit.
        return new ErdPngSizePlan(
            WithinLimit: width <= MaxPngSide && height <= MaxPngSide && (width * height) <= MaxPngArea,
            Width: width,
            Height: height);
    }

    /// <summary>
    /// Plans a PDF export of a drawing measured at <paramref name="drawingWidthPx"/> x
    /// <paramref name="drawingHeightPx"/> CSS px.
    /// </summary>
    /// <remarks>
    /// <para>
    /// CSS pixels convert to points at 96 px = 1 inch = 72 pt. A single-page plan is exactly the
    /// image's own size; multi-page tiles are capped at <see cref="MaxPdfPageDimensionPt"/>.
    /// </para>
    /// </remarks>
    public static ErdPdfSizePlan PlanPdf(int drawingWidthPx, int drawingHeightPx)
    {
        // Each CSS px is 0.75 pt, so 800 px becomes 600 pt.
        const double CssPxToPt = 72.0 / 96.0;

        var width = drawingWidthPx * CssPxToPt;
        var height = drawingHeightPx * CssPxToPt;

        // Math.Max keeps a zero-size drawing at one column and one row instead of zero pages. For
        // example, 8000 px is 6000 pt, and 6000 / 5569.9 ≈ 1.08 rounds up to 2 columns of 3000 pt
        // each.
        var columns = Math.Max(1, (int)Math.Ceiling(width / MaxPdfPageDimensionPt));
        var rows = Math.Max(1, (int)Math.Ceiling(height / MaxPdfPageDimensionPt));
        var pageCount = columns * rows;

        // A one-page plan is exactly the image's size (see above); only a split plan reports the
        // equal-size tile an evenly cut rectangle is.
        var pageWidth = pageCount == 1 ? width : width / columns;
        var pageHeight = pageCount == 1 ? height : height / rows;

        return new ErdPdfSizePlan(pageCount, columns, rows, pageWidth, pageHeight);
    }
}

/*
 * Immutable records carrying ERD render outcomes: statistics, a draw result bundling them with
 * emitted output, and PNG bytes with failure details.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MelraFen.Diagrams.Erd;

namespace MelraFen.UI.Report;

public sealed record ErdRenderStat(bool Ok, int Nodes, int Width, int Height, string? Error);
public sealed record ErdDrawResult(ErdRenderStat Stat, ErdEmitResult Emitted,
                                   ErdIdentifierStyle Style, string? FirstError);

public sealed record ErdPngResult(byte[]? Bytes, int PixelWidth, int PixelHeight,
                                  string? Reason, bool SuggestLowerScale)
{
    /// <summary>
    /// Needs non-empty bytes and a null Reason, so a set Reason fails even when bytes exist.
    /// </summary>
    public bool Ok => Bytes is { Length: > 0 } && Reason is null;
}

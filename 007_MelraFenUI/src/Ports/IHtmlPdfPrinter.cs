using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.UI.Ports;

/// <summary>
/// HTML print and PDF export.
/// </summary>
public interface IHtmlPdfPrinter
{
    Task PrintAsync(string html, CancellationToken cancellationToken = default);
    /// <summary>
    /// The returned flag reports whether the export succeeded.
    /// </summary>
    Task<bool> ExportPdfAsync(string html, string destinationPath, CancellationToken cancellationToken = default);
}

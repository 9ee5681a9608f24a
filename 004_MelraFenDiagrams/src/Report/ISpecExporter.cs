/*
 * Declares an exporter for one format and file extension that writes a SpecDocument to a path
 * asynchronously, with optional progress reporting and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MelraFen.Core.Report;

namespace MelraFen.Diagrams.Report;

public interface ISpecExporter
{
    SpecExportFormat Format { get; }

    string FileExtension { get; }

    /// <summary>
    /// Reports whether this exporter needs the UI thread to run ExportAsync.
    /// </summary>
    bool RequiresUiThread { get; }

    Task<SpecExportResult> ExportAsync(
        SpecDocument             doc,
        string                   filePath,
        IProgress<SpecExportProgress>? progress = null,
        CancellationToken        ct = default);
}

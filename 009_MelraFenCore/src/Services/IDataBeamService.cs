/*
 * Defines the file import contract. The preview call needs only a file path and a row count (10 by
 * default). The import call adds a target table, a ColumnMapping list, an IOracleSession and
 * optional (done, total) progress.
 */
using MelraFen.Core.Connection;
using MelraFen.Core.Models;

namespace MelraFen.Core.Services;

/// <summary>
/// Progress may be null, so an implementation cannot assume a reporter is present.
/// </summary>
public interface IDataBeamService
{
    /// <summary>Excel/CSV dosyasını okuyarak önizleme döner.</summary>
    Task<ImportPreview> ReadPreviewAsync(string filePath, int previewRows = 10, CancellationToken ct = default);

    /// <summary>Dosyayı hedef Oracle tablosuna import eder.</summary>
    Task<ImportResult> ImportAsync(
        string filePath,
        string targetTable,
        IReadOnlyList<ColumnMapping> mappings,
        IOracleSession session,
        IProgress<(int done, int total)>? progress = null,
        CancellationToken ct = default);
}

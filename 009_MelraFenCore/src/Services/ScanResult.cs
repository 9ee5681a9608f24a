/*
 * Bundles one scan's outcome: found columns, table count and elapsed time.
 */
namespace MelraFen.Core.Services;

public record ScanResult(
    IReadOnlyList<SensitiveColumn> Columns,
    int TablesScanned,
    TimeSpan ScanDuration);

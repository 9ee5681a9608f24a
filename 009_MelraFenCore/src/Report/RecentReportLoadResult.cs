/*
 * Carries the loaded recent-report entries and, when the stored JSON was malformed, the path it
 * was moved to.
 */
using System.Collections.Generic;

namespace MelraFen.Core.Report;

public sealed record RecentReportLoadResult(
    IReadOnlyList<RecentReportEntry> Entries,
    string? CorruptMovedToPath);

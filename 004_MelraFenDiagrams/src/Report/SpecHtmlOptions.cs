using MelraFen.Core.Models;

namespace MelraFen.Diagrams.Report;

/// <summary>Options for the self-contained HTML report built from a <see cref="TableReport"/>.</summary>
public sealed record SpecHtmlOptions(
    bool IncludeColumns = true,
    bool IncludeIndexes = true,
    bool IncludeConstraints = true,
    bool IncludeComments = true,
    bool IncludeForeignKeys = true,
    bool IncludePartitions = true,
    bool IncludeStorage = true,
    bool IncludeStatistics = true,
    bool IncludeDdl = false,
    bool Landscape = false,
    SpecHtmlLabels? Labels = null,
    // Bază a URL-urilor de fonturi pentru diagrame PUML.
    string? FontBaseUrl = null);

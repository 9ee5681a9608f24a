/*
 * Positional record of one partition; Position and every trailing optional field may be null.
 */
namespace MelraFen.Core.Report;

public sealed record PartitionSpec(
    string PartitionName,
    string HighValue,
    int? Position,
    string? Method = null,
    string? KeyColumns = null,
    bool? SegmentCreated = null);

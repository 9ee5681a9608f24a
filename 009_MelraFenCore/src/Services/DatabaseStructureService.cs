/*
 * Immutable records carrying foreign-key orphan counts with their check SQL, and table partition
 * details.
 */
namespace MelraFen.Core.Services;

public record OrphanResult(
    string TableName,
    string FkColumn,
    string ReferencedTable,
    string ReferencedColumn,
    long OrphanCount,
    string CheckSql);

/// <summary>
/// Row count and size are nullable, so either may be absent.
/// </summary>
public record PartitionInfo(
    string Name,
    string HighValue,
    long? NumRows,
    long? SizeBytes);

public record RangePartitionDef(string PartitionName, string HighValue);

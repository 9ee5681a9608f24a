/*
 * Reads an Oracle table's partition list from ALL_TAB_PARTITIONS, builds PARTITION BY clause text
 * from a PartitionSpec, and adds a range partition with ALTER TABLE ... ADD PARTITION. Reading and
 * adding run through the passed IOracleSession and QueryFailureGuard, while clause generation only
 * returns text and executes nothing. Identifiers are checked with SqlIdentifierGuard before use,
 * and the upper bound of a new partition is also checked by ValidateHighValue.
 */
namespace MelraFen.Core.Services;

using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using MelraFen.Core.Connection;
using MelraFen.Core.Security;

/// <summary>
/// Generates DDL for a Range, Interval, Hash, or List partitioned table and
/// adds a partition to an existing Oracle table.
/// </summary>
public class PartitionWizardService : IPartitionWizardService
{
    // HIGH_VALUE comes from an Oracle partition spec — word characters, spaces,
    // commas, slashes, colons, quotes, parentheses and hyphens.
    private static readonly Regex HighValueRegex = new Regex(@"^[\w\s,/':()-]+$", RegexOptions.Compiled);

    private static void ValidateHighValue(string value)
    {
        // Empty or whitespace input is rejected first, because the pattern alone would accept a
        // value made only of spaces.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("HIGH_VALUE가 비어 있습니다.");
        // For example MAXVALUE passes, while 100;1 fails on the semicolon, which is outside the
        // allowed set.
        if (!HighValueRegex.IsMatch(value))
            throw new ArgumentException($"유효하지 않은 HIGH_VALUE 값: {value}");
    }

    public async Task<IReadOnlyList<PartitionInfo>> GetPartitionsAsync(
        string owner, string tableName, IOracleSession session, CancellationToken ct = default)
    {
        // Schema and table names flow through bind parameters; validate the
        // values anyway so a caller cannot smuggle a suspect identifier in.
        SqlIdentifierGuard.ValidateQualified(owner);
        SqlIdentifierGuard.ValidateQualified(tableName);
        string sql = @"SELECT PARTITION_NAME, HIGH_VALUE,
       NUM_ROWS,
       BLOCKS*8192 SIZE_BYTES
FROM ALL_TAB_PARTITIONS
WHERE TABLE_OWNER = :owner AND TABLE_NAME = :tableName
ORDER BY PARTITION_POSITION";

        // Owner and table are upper-cased for the binds because Oracle keeps unquoted names in
        // upper case in its dictionary views; rows come back in PARTITION_POSITION order.
        var partitionTable = QueryFailureGuard.RequireTable(
            await session.ExecuteAsync(sql,
                new Dictionary<string, object?> { ["owner"] = owner.ToUpperInvariant(), ["tableName"] = tableName.ToUpper() }, ct),
            $"{owner}.{tableName} 파티션 목록(ALL_TAB_PARTITIONS)");
        return partitionTable.Rows.Cast<DataRow>().Select(r => new PartitionInfo(
            r["PARTITION_NAME"]?.ToString() ?? "",
            r["HIGH_VALUE"]?.ToString() ?? "",
            ReadNullableLong(r, "NUM_ROWS"),
            ReadNullableLong(r, "SIZE_BYTES"))).ToList().AsReadOnly();
    }

    /// <summary>
    /// A NULL column, such as statistics not yet gathered, becomes null rather than 0; any other
    /// value goes through Convert.ToInt64, which throws if the value is not numeric.
    /// </summary>
    private static long? ReadNullableLong(DataRow row, string column)
    {
        object? value = row[column];
        if (value is null || value == DBNull.Value)
        {
            return null;
        }
        return Convert.ToInt64(value);
    }

    public string GeneratePartitionDdl(PartitionSpec spec)
    {
        // Every identifier is interpolated into generated DDL — guard at the
        // trust boundary so a crafted name cannot close the quoted identifier.
        SqlIdentifierGuard.ValidateQualified(spec.Owner);
        SqlIdentifierGuard.ValidateQualified(spec.TableName);
        SqlIdentifierGuard.ValidateQualified(spec.ColumnName);

        switch (spec.Type)
        {
            case PartitionType.Range:
            {
                var sb = new StringBuilder();
                sb.AppendLine($"PARTITION BY RANGE (\"{spec.ColumnName}\") (");
                var parts = spec.Partitions.ToList();
                // Each partition becomes one line and only non-last lines get a comma, so P1 at
                // 100 and P2 at MAXVALUE give P1 ... (100), then P2 ... (MAXVALUE), then the
                // closing parenthesis.
                for (int i = 0; i < parts.Count; i++)
                {
                    var p = parts[i];
                    string comma = i < parts.Count - 1 ? "," : "";
                    sb.AppendLine($"  PARTITION {p.PartitionName} VALUES LESS THAN ({p.HighValue}){comma}");
                }
                sb.Append(')');
                return sb.ToString();
            }
            case PartitionType.Interval:
            {
                var sb = new StringBuilder();
                sb.AppendLine($"PARTITION BY RANGE (\"{spec.ColumnName}\") INTERVAL ({spec.IntervalExpr}) (");
                // Only the first entry becomes the starting partition and later entries are
                // ignored, since Oracle creates the rest from IntervalExpr; an empty list makes
                // First throw InvalidOperationException.
                var p = spec.Partitions.First();
                sb.AppendLine($"  PARTITION {p.PartitionName} VALUES LESS THAN ({p.HighValue})");
                sb.Append(')');
                return sb.ToString();
            }
            case PartitionType.Hash:
            {
                // Only the entry count is used, so four entries give PARTITIONS 4 and their names
                // and values are never read.
                return $"PARTITION BY HASH (\"{spec.ColumnName}\") PARTITIONS {spec.Partitions.Count}";
            }
            case PartitionType.List:
            {
                var sb = new StringBuilder();
                sb.AppendLine($"PARTITION BY LIST (\"{spec.ColumnName}\") (");
                var parts = spec.Partitions.ToList();
                for (int i = 0; i < parts.Count; i++)
                {
                    var p = parts[i];
                    string comma = i < parts.Count - 1 ? "," : "";
                    // Same layout as Range, but HighValue is written as the value list, for
                    // example 'A','B'.
                    sb.AppendLine($"  PARTITION {p.PartitionName} VALUES ({p.HighValue}){comma}");
                }
                sb.Append(')');
                return sb.ToString();
            }
            // An unhandled type yields an empty string rather than an exception.
            default:
                return string.Empty;
        }
    }

    public async Task AddPartitionAsync(
        string owner, string tableName, RangePartitionDef newPartition,
        IOracleSession session, CancellationToken ct = default)
    {
        // Partition DDL cannot take bind parameters, so the names are
        // interpolated — validate them before composing the statement.
        SqlIdentifierGuard.ValidateQualified(owner);
        SqlIdentifierGuard.ValidateQualified(tableName);
        SqlIdentifierGuard.ValidateQualified(newPartition.PartitionName);
        ValidateHighValue(newPartition.HighValue);

        // Owner and table are upper-cased and double-quoted, while the partition name is left
        // unquoted so Oracle folds it to upper case itself.
        string ddl = $@"ALTER TABLE ""{owner.ToUpperInvariant()}"".""{tableName.ToUpper()}"" " +
                     $"ADD PARTITION {newPartition.PartitionName} VALUES LESS THAN ({newPartition.HighValue})";

        QueryFailureGuard.RequireSuccess(
            await session.ExecuteAsync(ddl, ct),
            $"{owner}.{tableName} 에 파티션 {newPartition.PartitionName} 추가");
    }
}

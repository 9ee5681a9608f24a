/*
 * Immutable records describe tables with their columns and foreign keys, and pair a table list
 * with CREATE statement text.
 */
namespace MelraFen.Core.Services;

#region Records

public record ErdColumn(string Name, string DataType, bool PrimaryKey = false, bool Nullable = true, string? Default = null);
/// <summary>
/// Each key links one local column to one column of the referenced table.
/// </summary>
public record ErdForeignKey(string ConstraintName, string Column, string RefTable, string RefColumn);
public record ErdTable(string Name, IReadOnlyList<ErdColumn> Columns, IReadOnlyList<ErdForeignKey> ForeignKeys);

public record CanvasDdlResult(IReadOnlyList<ErdTable> Tables, IReadOnlyList<string> CreateStatements);

#endregion

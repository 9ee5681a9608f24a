/*
 * Returns table metadata with an optional filter, all foreign keys, and one table's DDL string. No
 * member takes a session parameter.
 */
namespace MelraFen.Core.Services;

public interface ISchemaMetadataService
{
    Task<IReadOnlyList<TableMeta>> GetTablesAsync(string? tableFilter = null, CancellationToken ct = default);
    Task<IReadOnlyList<ForeignKeyMeta>> GetForeignKeysAsync(CancellationToken ct = default);
    Task<string> GetTableDdlAsync(string tableName, CancellationToken ct = default);
}

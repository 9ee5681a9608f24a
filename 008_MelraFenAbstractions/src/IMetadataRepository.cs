using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Abstractions;

/// <summary>
/// Repository for reading metadata (schema information) defined in one or
/// more schemas of the DB.
/// Construct one via <see cref="IDbProvider.CreateMetadataRepository"/>.
/// </summary>
public interface IMetadataRepository
{
    /// <summary>Retrieves objects of the specified type from the DB.</summary>
    /// <param name="schema">
    /// Schema name to target. If <c>null</c>, searches in the implementer-specific way.
    /// </param>
    Task<QueryOutcome<IReadOnlyList<DbObject>>> GetObjectsAsync(
        DbObjectType type, string? schema = null, CancellationToken ct = default);

    /// <summary>
    /// Retrieves columns of the specified schema object.
    /// </summary>
    Task<QueryOutcome<IReadOnlyList<DbColumnInfo>>> GetColumnsAsync(
        ObjectName table, CancellationToken ct = default);

    /// <summary>
    /// Retrieves index definitions of the specified table as a table.
    /// </summary>
    Task<QueryOutcome<DataTable>> GetIndexesAsync(
        ObjectName table, CancellationToken ct = default);

    /// <summary>
    /// Retrieves trigger definitions of the specified table as a table.
    /// </summary>
    Task<QueryOutcome<DataTable>> GetTriggersAsync(
        ObjectName table, CancellationToken ct = default);

    /// <summary>
    /// Retrieves detailed meta information for the specified schema object as a table.
    /// </summary>
    Task<QueryOutcome<DataTable>> GetMetaAsync(
        DbObjectType type, ObjectName name, CancellationToken ct = default);

    /// <summary>
    /// Enumerates the schemas visible to the connected account.
    /// </summary>
    Task<QueryOutcome<IReadOnlyList<SchemaEntry>>> GetSchemasAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Retrieves compile error information of the specified schema object as a
    /// one-row-per-error table.
    /// </summary>
    Task<QueryOutcome<DataTable>> GetCompileErrorsAsync(
        ObjectName name, DbObjectType type, CancellationToken ct = default);

    /// <summary>
    /// Retrieves the DDL of the specified schema object.
    /// </summary>
    Task<QueryOutcome<string>> GetDdlAsync(
        DbObjectType type, ObjectName name, CancellationToken ct = default);

    /// <summary>
    /// Column comments per name, for the view's tooltips.
    /// </summary>
    Task<QueryOutcome<IReadOnlyDictionary<string, string>>> GetColumnCommentsAsync(
        ObjectName table, CancellationToken ct = default);
}

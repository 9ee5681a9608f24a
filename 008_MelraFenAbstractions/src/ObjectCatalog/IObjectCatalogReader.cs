using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelraFen.Abstractions.ObjectCatalog;

/// <summary>
/// Reads schemas and their schema objects in the catalog's common vocabulary.
/// </summary>
public interface IObjectCatalogReader
{
    /// <summary>
    /// Every schema visible to the connected account.
    /// </summary>
    Task<SchemaListResult> GetSchemasAsync(CancellationToken ct = default);

    /// <summary>
    /// Every schema without visible objects for the account.
    /// </summary>
    Task<QueryOutcome<IReadOnlyList<string>>> GetSchemasWithoutVisibleObjectsAsync(
        CancellationToken ct = default);

    /// <summary>
    /// All objects of one type in one schema.
    /// </summary>
    Task<QueryOutcome<CatalogObjectList>> GetObjectsAsync(
        string schema,
        DbObjectType type,
        CancellationToken ct = default);

    /// <summary>
    /// Every visible object of the requested types in one schema.
    /// </summary>
    Task<QueryOutcome<CatalogObjectList>> GetObjectsOfSchemaAsync(
        string schema,
        IReadOnlyCollection<DbObjectType> types,
        CancellationToken ct = default);

    /// <summary>
    /// Searches object names.
    /// </summary>
    Task<QueryOutcome<ObjectSearchResult>> SearchAsync(
        ObjectSearchRequest request,
        CancellationToken ct = default);
}

/*
 * Immutable request and result records for listing schemas, listing a schema's objects and
 * searching objects; the object list computes two counts from its items by scanning them again on
 * every property read.
 */
using MelraFen.Core.Diagnostics;

namespace MelraFen.Abstractions.ObjectCatalog;

public sealed record SchemaListResult(
    QueryOutcome<IReadOnlyList<SchemaEntry>> Visible,
    SchemaReadPath Path,
    DbFailure? ModernFailure,
    string SessionUser,
    QueryOutcome<bool> PublicHasObjects,
    DateTimeOffset ReadAt);

public sealed record CatalogObject(DbObject Object, CatalogInfoLevel Info);

public sealed record CatalogObjectList(
    string Schema,
    IReadOnlyList<DbObjectType> Types,
    IReadOnlyList<CatalogObject> Items)
{
    /// <summary>
    /// Counts only items that are both database links and at NameOnly level; links at other levels
    /// are excluded.
    /// </summary>
    public int NameOnlyDbLinkCount => Items.Count(i => i.Object.Type is DbObjectType.DatabaseLink && i.Info is CatalogInfoLevel.NameOnly);

    /// <summary>
    /// Counts Partial items of any object type.
    /// </summary>
    public int PartialCount => Items.Count(i => i.Info is CatalogInfoLevel.Partial);
}

public sealed record ObjectSearchRequest(
    string Term,
    bool IncludeSystemSchemas,
    IReadOnlyCollection<DbObjectType> Types,
    int Limit);

public sealed record ObjectSearchResult(
    IReadOnlyList<CatalogObject> Items,
    bool Truncated,
    int? SearchedSchemaCount,
    IReadOnlyList<DbObjectType> SearchedTypes,
    SchemaReadPath Path);

using MelraFen.Abstractions;

namespace MelraFen.Diagrams.Erd;

/// <summary>A single UNIQUE constraint (or standalone unique index) and its columns in key order.</summary>
public sealed record UniqueKeySet(string Name, IReadOnlyList<string> Columns);

/// <summary>
/// Raw facts about a schema, gathered once so the graph can be built — and rebuilt
/// under different scopes — without touching the database again. A failed query is a
/// failed outcome here, not an empty list.
/// </summary>
public sealed record ErdSourceData(
    QueryOutcome<IReadOnlyList<ForeignKeyInfo>> ForeignKeys,
    IReadOnlyDictionary<ObjectName, QueryOutcome<IReadOnlyList<DbColumnInfo>>> Columns,
    IReadOnlyDictionary<ObjectName, string> TableComments,
    IReadOnlyDictionary<ObjectName, IReadOnlyList<string>> PrimaryKeys,
    IReadOnlyDictionary<ObjectName, IReadOnlyList<UniqueKeySet>> UniqueKeys);

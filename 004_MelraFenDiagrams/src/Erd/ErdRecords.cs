using System;
using System.Collections.Generic;

namespace MelraFen.Diagrams.Erd;

/// <summary>
/// A foreign-key relationship between two tables of the normalized ERD model.
/// </summary>
public sealed record ErdRelation(
    string ConstraintName,
    ErdRef From,
    ErdRef To,
    ErdCardinality Cardinality,
    ErdDeleteRule? DeleteRule,
    bool IsSelfReference,
    bool CrossesSchema,
    ErdRelationTrust Trust,
    bool? Enabled = null);

/// <summary>
/// One end of a relationship: owning schema, table and the participating columns.
/// </summary>
public sealed record ErdRef(string Owner, string Table, IReadOnlyList<string> Columns);

/// <summary>
/// Parent and child multiplicity of a relationship.
/// </summary>
public sealed record ErdCardinality(ErdSide ParentSide, ErdSide ChildSide, bool? Identifying, bool Derived);

/// <summary>
/// A diagnostic message produced while building or laying out the ERD.
/// </summary>
public sealed record ErdNotice(ErdNoticeLevel Level, string Code, string Text);

/// <summary>
/// Describes how much of the requested ERD scope was actually drawn.
/// </summary>
public sealed record ErdTruncation(
    int RequestedEntities,
    int DrawnEntities,
    int RequestedRelations,
    int DrawnRelations,
    IReadOnlyList<string> OmittedEntityNames,
    IReadOnlyList<string> OmittedRelationLabels,
    int HiddenOutboundRelations)
{
    /// <summary>
    /// Only the drawn and requested counts decide this; the omitted-name lists and
    /// HiddenOutboundRelations never do. For example, 12 of 12 entities with 7 of 8 relations gives
    /// true, while drawn counts at or above requested give false.
    /// </summary>
    public bool IsTruncated => DrawnEntities < RequestedEntities || DrawnRelations < RequestedRelations;

    /// <summary>
    /// A single shared instance with zero counts and empty, non-null lists, so IsTruncated is
    /// false.
    /// </summary>
    public static ErdTruncation Empty { get; } = new ErdTruncation(
        0,
        0,
        0,
        0,
        Array.Empty<string>(),
        Array.Empty<string>(),
        0);
}

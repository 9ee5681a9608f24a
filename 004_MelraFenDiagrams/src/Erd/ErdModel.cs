/*
 * Records describing a structured ERD. An entity holds owner, name, attributes, comment, role,
 * column source and optional indexes and unique constraints. The model groups a title, entities,
 * relations, an optional truncation and notices.
 */
using System.Collections.Generic;
using MelraFen.Core.ObjectParser;

namespace MelraFen.Diagrams.Erd;

public sealed record ErdEntity(
    string? Owner,
    string Name,
    IReadOnlyList<ErdAttribute> Attributes,
    string? Comment,
    ErdEntityRole Role,
    ErdColumnSource ColumnSource,
    IReadOnlyList<ErdIndex>? Indexes = null,
    IReadOnlyList<ErdUniqueConstraint>? UniqueConstraints = null);

/// <summary>
/// Structured ERD model: reads no DB; this formats entities only.
/// </summary>
public sealed record ErdModel(
    string Title,
    IReadOnlyList<ErdEntity> Entities,
    IReadOnlyList<ErdRelation> Relations,
    ErdTruncation? Truncation,
    IReadOnlyList<ErdNotice> Notices);

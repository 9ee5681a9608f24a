using System;
using System.Collections.Generic;

namespace MelraFen.Core.SqlBuilder;

/// <summary>
/// Table edit specification consumed by <see cref="AlterTableBuilder"/>.
/// Captures the new desired state of a table: columns, primary key, and
/// optional rename / comment updates. The builder diffs this against the
/// snapshot it captured from Oracle and emits the minimal DDL batch.
/// </summary>
public sealed record TableEdit(
    string Owner,
    string TableName,
    string? NewTableName,
    IReadOnlyList<EditColumn> Columns,
    IReadOnlyList<string> PkColumns,
    string? PkConstraintName,
    string? TableComment);

/// <summary>
/// Single column in the table snapshot.
/// </summary>
public sealed record SnapshotColumn(
    string Name,
    string DataType,
    int? DataLength,
    int? CharLength,
    string? CharUsed,
    int? Precision,
    int? Scale,
    bool NotNull,
    string? DefaultExpr,
    string? Comment,
    bool IsVirtual = false,
    bool IsHidden = false,
    bool IsIdentity = false);

/// <summary>
/// Single constraint in the table snapshot. Used by <see cref="TableSnapshotReader"/>
/// to feed rename-PK logic and the modify diff.
/// </summary>
public sealed record SnapshotConstraint(
    string ConstraintName,
    string Type,           // "P" PK / "U" UNIQUE / "C" CHECK / "R" FK
    IReadOnlyList<string> Columns,
    string? RefTable = null);

/// <summary>
/// Index snapshot entry — surfaces only the columns the builder looks at.
/// (Name comparison is enough to detect index changes; full expression text
/// not parsed.)
/// </summary>
public sealed record SnapshotIndex(
    string IndexName,
    string Owner,
    bool IsUnique,
    IReadOnlyList<string> Columns);

/// <summary>FK by table — used for refusing DROP COLUMN when child FKs reference it.</summary>
public sealed record ChildForeignKey(
    string ConstraintName,
    string TableName,
    string Owner);

using System.Collections.Generic;

namespace MelraFen.Diagrams.Erd;

/// <summary>
/// A single index shown in the ERD.
/// </summary>
/// <param name="IndexType">The index type text as reported by the dictionary.</param>
/// <param name="IsUnique">True for a unique index.</param>
/// <param name="ConstraintName">
/// Name of the constraint the index belongs to, or <c>null</c> when it stands alone.
/// </param>
public sealed record ErdIndex(
    string Owner,
    string Name,
    string IndexType,
    bool IsUnique,
    IReadOnlyList<ErdIndexColumn> Columns,
    string? ConstraintName);

/// <summary>
/// One column of that index, with its sort direction and, for a function-based
/// index, the expression text Oracle stored instead of a plain column name.
/// </summary>
public sealed record ErdIndexColumn(
    string Column,
    string Expression,
    bool Descending);

/// <summary>
/// A single UNIQUE constraint with its column names.
/// </summary>
/// <param name="Enabled">Whether the constraint is enabled; <c>null</c> when unknown.</param>
public sealed record ErdUniqueConstraint(
    string Name,
    IReadOnlyList<string> Columns,
    bool? Enabled);

/// <summary>
/// A single column of a table in the ERD.
/// </summary>
/// <param name="IsPrimaryKey">True for every column of the primary key on this table.</param>
/// <param name="IsForeignKey">True for every source column of an FK on this table.</param>
/// <param name="IsUnique">Uniqueness flag of the column; <c>null</c> when it does not apply.</param>
/// <param name="PrimaryKeyPosition">
/// 1-based position of this column inside the table's primary key. Only set when
/// <see cref="IsPrimaryKey"/> is true.
/// </param>
/// <param name="DefaultText">
/// The column's DEFAULT expression, or <c>null</c> when no default clause exists.
/// </param>
/// <param name="IsIdentity">Identity-column flag; <c>null</c> when unknown.</param>
/// <param name="DefaultOnNull">Default-on-null flag; <c>null</c> when unknown.</param>
/// <param name="CharLength">Character length of the column; <c>null</c> when unknown.</param>
public sealed record ErdAttribute(
    string Name,
    string DataTypeText,
    bool? Nullable,
    bool IsPrimaryKey,
    bool IsForeignKey,
    bool? IsUnique,
    string? Comment,
    ErdKeyTrust KeyTrust,
    int? PrimaryKeyPosition = null,
    string? DefaultText = null,
    bool? IsIdentity = null,
    bool? DefaultOnNull = null,
    int? CharLength = null);

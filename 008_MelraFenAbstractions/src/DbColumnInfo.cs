namespace MelraFen.Abstractions;

/// <summary>A column of a table or view, as the catalog describes it.</summary>
/// <param name="CharLength">Length in characters for character types; null when unknown.</param>
/// <param name="CharUsed">'B' (bytes) or 'C' (characters) where the vendor tells; null when unknown.</param>
public sealed record DbColumnInfo(
    string ColumnName,
    string DataType,
    int Position,
    bool IsNullable,
    int? Length,
    int? Precision,
    int? Scale,
    string? DefaultValue,
    int? CharLength = null,
    string? CharUsed = null);

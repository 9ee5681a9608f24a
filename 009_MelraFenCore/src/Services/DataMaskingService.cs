namespace MelraFen.Core.Services;

public enum MaskKind { Mask, Hash, Random, FixedValue }

/// <summary>
/// FixedValue may be omitted; it then defaults to null, whatever Kind is.
/// </summary>
public record MaskRule(string ColumnName, MaskKind Kind, string? FixedValue = null);

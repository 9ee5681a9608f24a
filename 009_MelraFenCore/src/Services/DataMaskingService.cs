/*
 * Describes masking for one column by name: its mask kind and an optional fixed value.
 */
namespace MelraFen.Core.Services;

public record MaskRule(string ColumnName, MaskKind Kind, string? FixedValue = null);

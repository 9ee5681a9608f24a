namespace MelraFen.Core.Services;

/// <summary>
/// 마스킹 미리보기 결과. Rows is row-major: one entry per (row, rule) pair.
/// </summary>
public record MaskPreviewResult(IReadOnlyList<MaskPreviewRow> Rows);

/// <summary>
/// One column of one previewed row. A null value stands for SQL NULL.
/// </summary>
public record MaskPreviewRow(string Column, string? Original, string? Masked);

/// <summary>
/// 마스킹 적용 결과. Error is null on success; on failure RowsUpdated is 0.
/// </summary>
public record MaskApplyResult(long RowsUpdated, string? Error);

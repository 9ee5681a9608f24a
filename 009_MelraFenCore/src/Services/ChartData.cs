namespace MelraFen.Core.Services;

/// <summary>
/// 차트 데이터. Labels and Values run in parallel, one point per row; XLabel and YLabel name the
/// source columns.
/// </summary>
public record ChartData(ChartKind Kind, string[] Labels, double[] Values, string XLabel, string YLabel);

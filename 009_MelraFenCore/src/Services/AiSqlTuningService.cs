/*
 * Declares immutable records for a tuning task's report and its findings.
 */
namespace MelraFen.Core.Services;

public record TuneFinding(string FindingType, string Message, string RecommendedSql);
public record TuneResult(string TaskName, string Report, IReadOnlyList<TuneFinding> Findings);

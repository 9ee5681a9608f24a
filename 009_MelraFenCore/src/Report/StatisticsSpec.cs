/*
 * Holds a row count and a last-analyzed time, either possibly null.
 */
namespace MelraFen.Core.Report;

public sealed record StatisticsSpec(long? NumRows, DateTime? LastAnalyzed);

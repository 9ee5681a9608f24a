/*
 * Immutable positional record with value equality for one scheduled job's settings, run dates and
 * run and failure counts.
 */
using MelraFen.Abstractions;

namespace MelraFen.Core.Services;

public record SchedulerJob(
    string JobName,
    string JobType,
    string Status,
    string RepeatInterval,
    DateTime? LastStartDate,
    DateTime? NextRunDate,
    long RunCount,
    long FailureCount);

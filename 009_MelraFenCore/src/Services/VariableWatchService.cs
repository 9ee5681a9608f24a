/*
 * Records for watched variable values and timestamped snapshots of those variables.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public record WatchVariable(string Name, string DataType, string CurrentValue, DateTime LastUpdated);
public record VarSnapshot(DateTime TakenAt, IReadOnlyList<WatchVariable> Variables);

/*
 * Immutable records holding owner, name and settings for sequences, views and materialized views,
 * with defaults for optional values.
 */
namespace MelraFen.Core.Services;

/// <summary>
/// Start and Increment default to 1 and Cache to 20; MinValue and MaxValue default to null.
/// </summary>
public record SequenceSpec(string Owner, string Name, long Start = 1, long Increment = 1,
    long? MinValue = null, long? MaxValue = null, bool Cycle = false, int Cache = 20);

public record ViewSpec(string Owner, string Name, string SelectSql, bool WithReadOnly = false);

public record MViewSpec(string Owner, string Name, string SelectSql,
    string RefreshMode, bool RefreshOnCommit = false, bool BuildDeferred = false);

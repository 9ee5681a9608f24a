/*
 * Describes one sequence for the report: its name and a settings section, tagged as
 * DbObjectType.Sequence through the SpecEntry base. Every setting is nullable, and the bounds and
 * increment are kept as text.
 */
using System.Text.Json.Serialization;
using MelraFen.Abstractions;
using AbsNames = MelraFen.Abstractions.ObjectName;

namespace MelraFen.Core.Report;

public sealed record SequenceSpec(ObjectName Name, SpecSection<SequenceSettingsSpec> Settings)
    : SpecEntry(Name, DbObjectType.Sequence);

/// <summary>SEQUENCE settings — cache size, cycle, ordered, last number on disk.</summary>
public sealed record SequenceSettingsSpec(
    string? MinValue, string? MaxValue, string? IncrementBy, long? CacheSize,
    bool? Cycle, bool? Ordered, string? LastNumberOnDisk);

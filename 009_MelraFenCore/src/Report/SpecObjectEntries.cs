using MelraFen.Abstractions;

namespace MelraFen.Core.Report;

/// <summary>Routine (<c>FUNCTION</c> / <c>PROCEDURE</c>) の定義仕様。</summary>
public sealed record RoutineSpec(
    ObjectName Name,
    DbObjectType Type,
    SpecSection<string> Status,
    SpecSection<RoutineArgumentInfo> Arguments,
    SpecSection<string> Source) : SpecEntry(Name, Type);

/// <summary>Index (<c>INDEX</c>) の定義仕様。</summary>
public sealed record IndexObjectSpec(
    ObjectName Name,
    SpecSection<IndexInfo> Detail) : SpecEntry(Name, DbObjectType.Index);

/// <summary>Trigger (<c>TRIGGER</c>) の定義仕様。</summary>
public sealed record TriggerObjectSpec(
    ObjectName Name,
    SpecSection<TriggerInfo> Detail) : SpecEntry(Name, DbObjectType.Trigger);

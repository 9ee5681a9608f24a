/*
 * Describes a synonym for the report: its name, a target section (schema, name, link) and a
 * separate boolean section telling whether that target is visible.
 */
using System.Text.Json.Serialization;
using MelraFen.Abstractions;
using AbsNames = MelraFen.Abstractions.ObjectName;

namespace MelraFen.Core.Report;

public sealed record SynonymSpec(ObjectName Name, SpecSection<SynonymTargetSpec> Target, SpecSection<bool> TargetVisible)
    : SpecEntry(Name, DbObjectType.Synonym);

/// <summary>Synonym target — owner / name / db_link.</summary>
public sealed record SynonymTargetSpec(string? Schema, string? Name, string? DbLink);

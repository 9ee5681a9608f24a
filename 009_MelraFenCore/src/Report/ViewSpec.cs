/*
 * A SpecEntry fixed to DbObjectType.View, carrying comment, columns and definition as
 * SpecSections.
 */
using MelraFen.Abstractions;

namespace MelraFen.Core.Report;

public sealed record ViewSpec(
    ObjectName Name,
    SpecSection<string> Comment,
    SpecSection<ColumnSpec> Columns,
    SpecSection<ViewDefinitionSpec> Definition)
    : SpecEntry(Name, DbObjectType.View);

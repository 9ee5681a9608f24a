/*
 * Holds the inputs of a diagram analysis: source text, optional key and column lookups, a
 * column-lookup failure message, and the parsed object, all set at creation.
 */
using System.Collections.Generic;
using MelraFen.Core.ObjectParser;
using MelraFen.Core.SqlAnalysis;

namespace MelraFen.UI.Views;

public sealed class DiagramAnalysisContext
{
    public string SourceText { get; init; }
    public Dictionary<string, TableKeyInfo>? KeyInfos { get; init; }
    public Dictionary<string, List<ColumnInfo>>? ColumnInfos { get; init; }
    public string? ColumnInfoFailure { get; init; }
    /// <summary>
    /// Defaults to an empty object, so it is not null unless an initializer sets it to null.
    /// </summary>
    public PlSqlObject Object { get; init; } = new PlSqlObject();
}

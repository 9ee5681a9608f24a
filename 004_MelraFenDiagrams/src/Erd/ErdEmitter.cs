/*
 * Two records: what an emit run returns (text, notices, entity and relation counts) and the
 * options that control it.
 */
using System.Collections.Immutable;

namespace MelraFen.Diagrams.Erd;

public sealed record ErdEmitResult(
    string Text,
    IReadOnlyList<ErdNotice> Notices,
    int EntityCount,
    int RelationCount);

/// <summary>
/// Every parameter has a default, so new ErdEmitOptions() gives DarkTheme false, MaxAttributes 24
/// and Labels null.
/// </summary>
public sealed record ErdEmitOptions(
    bool    DarkTheme       = false,
    int     MaxAttributes   = 24,
    bool    IncludeLegend   = true,
    ErdIdentifierStyle IdentifierStyle = ErdIdentifierStyle.Original,
    bool    ShowAttributes  = true,
    bool    FitToWidth      = true,
    ErdEmitLabels? Labels   = null);

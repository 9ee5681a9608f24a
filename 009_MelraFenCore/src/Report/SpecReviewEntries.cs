using MelraFen.Abstractions;

namespace MelraFen.Core.Report;

/// <summary>設計図資料の図 1 点分。<see cref="Source"/> と <see cref="Svg"/> は無い場合 null。</summary>
public sealed record SpecFigure(
    SpecFigureKind Kind,
    string Title,
    string SourceOf,
    string? Source,
    string? Svg,
    IReadOnlyList<string> Legend,
    IReadOnlyList<string> Warnings);

/// <summary>設計図資料の補記 1 行分。<see cref="Basis"/> は根拠（無い場合 null）。</summary>
public sealed record SpecNote(string Item, string Why, string? Basis);

/// <summary>その他（循環的複雑度）エントリ。</summary>
public sealed record ComplexityEntry(
    ObjectName Name,
    DbObjectType Type,
    SpecSection<ComplexityRow> Result) : SpecEntry(Name, Type);

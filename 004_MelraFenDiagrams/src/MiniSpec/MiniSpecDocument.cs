using MelraFen.Core.ObjectParser;
using MelraFen.Diagrams.Activity;
using MelraFen.Diagrams.ColumnIo;

namespace MelraFen.Diagrams.MiniSpec;

/// <summary>
/// MiniSpec 문서 입력. 도식·Tuning·원본은 호출부가 만든 결과를 참조로 받는다.
/// </summary>
public sealed class MiniSpecDocumentInput
{
    /// <summary>
    /// Defaults to a fresh instance per input, so it is non-null unless explicitly set to null.
    /// </summary>
    public PlSqlObject Object { get; init; } = new();
    /// <summary>호출자가 이미 만든 도식 라벨.</summary>
    public DiagramLabels Labels { get; init; } = new();
    /// <summary>
    /// Unset lists default to a shared empty array, so readers can iterate them without a null
    /// check; init means they are fixed after construction.
    /// </summary>
    public IReadOnlyList<MiniSpecFigure> Figures { get; init; } = Array.Empty<MiniSpecFigure>();
    public IReadOnlyList<MiniSpecTuningRow> Tuning { get; init; } = Array.Empty<MiniSpecTuningRow>();
    public IReadOnlyList<(string Member, int Line, string Operation, string Text)> Statements { get; init; } = Array.Empty<(string, int, string, string)>();
    public IReadOnlyList<string> BalanceMismatches { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CfgIncompleteReasons { get; init; } = Array.Empty<string>();
    /// <summary>분석불가 항목.</summary>
    public IReadOnlyList<string> Unknowns { get; init; } = Array.Empty<string>();
    public ActivityDiagramResult? Activity { get; init; }
    public ColumnIoTableModel? ColumnIo { get; init; }
    /// <summary>
    /// Unlike the list members, these two default to null, so lookups need a null check first.
    /// </summary>
    public Dictionary<string, MelraFen.Core.SqlAnalysis.TableKeyInfo>? KeyInfos { get; init; }
    public Dictionary<string, List<MelraFen.Core.SqlAnalysis.ColumnInfo>>? ColumnInfos { get; init; }
    public int CompileErrorCount { get; init; }
    public string ToolName { get; init; } = "MelraFen";
    public string ToolVersion { get; init; } = "";
    /// <summary>
    /// Defaults to local time, taken once when each input is constructed rather than when the
    /// document is written.
    /// </summary>
    public DateTime GeneratedAt { get; init; } = DateTime.Now;
    /// <summary>(file basename, sanitized source). Empty when appendix not requested.</summary>
    public IReadOnlyList<(string File, string Source)> AppendixSources { get; init; } = Array.Empty<(string, string)>();
    /// <summary>"Copy source" button label.</summary>
    public string CopyLabel { get; init; } = "소스 복사";
    /// <summary>
    /// Shown in place of CopyLabel after a copy.
    /// </summary>
    public string CopiedLabel { get; init; } = "복사됨";
    public MiniSpecFigureScale FigureScale { get; init; } = MiniSpecFigureScale.NaturalOnScreen;
    public MiniSpecFontScale FontScale { get; init; } = MiniSpecFontScale.Normal;
    /// <summary>도식 별 크기 변경 기록.</summary>
    public IReadOnlyList<MiniSpecFigureSizeNote> FigureSizeNotes { get; init; } = Array.Empty<MiniSpecFigureSizeNote>();
    /// <summary>
    /// Independent of AppendixSources: this stays true even when no sources are supplied.
    /// </summary>
    public bool IncludeAppendix { get; init; } = true;
}

/// <summary>도식 별 크기 기록 한 줄.</summary>
public sealed record MiniSpecFigureSizeNote(string Figure, int NaturalWidth, int NaturalHeight, int PercentOnPaper, string Why);

/// <summary>
/// MiniSpec 도식 하나.
/// </summary>
public sealed class MiniSpecFigure
{
    public string Title { get; init; } = "";
    /// <summary>DiagramKind.</summary>
    public DiagramKind Kind { get; init; }
    /// <summary>이 도식에 대한 본문 설명.</summary>
    public string SourceOf { get; init; } = "";
    /// <summary>Mermaid 본문.</summary>
    public string MermaidSource { get; init; } = "";
    /// <summary>도식 범례.</summary>
    public IReadOnlyList<string> Legend { get; init; } = Array.Empty<string>();
    /// <summary>도식 경고.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public string Svg { get; init; }
}

/// <summary>MiniSpec 튜닝포인트 행.</summary>
public sealed record MiniSpecTuningRow(string RuleId, string Severity, string MemberName, int Line, string Title, string Impact);

/// <summary>보류 항목과 그 사유 한 줄.</summary>
public sealed record EmptyNote(string Item, string Why, string Basis);

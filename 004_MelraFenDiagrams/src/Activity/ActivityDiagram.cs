/*
 * Holds the public result of building a Mermaid activity flowchart, together with the mutable
 * internal model it is written from. ActModel gathers nodes and edges along with loop, handler and
 * transaction facts. ActivityMermaidWriter walks its Nodes and Edges lists in list order to
 * produce the text. The result class carries the finished source, those fact lists and the summary
 * counts.
 */
namespace MelraFen.Diagrams.Activity;
/// <summary>ループの位置と種別。</summary>
public sealed record ActivityLoopInfo(string Member, int HeaderLine, int Depth, string Kind, string Condition);
/// <summary>トランザクション制御地点。</summary>
public sealed record ActivityTxPoint(string Member, int Line, bool IsCommit, bool InLoop);
/// <summary>生成結果の統計と診断根拠。</summary>
public sealed class ActivityDiagramResult
{
    /// <summary>図を描画可能か。</summary>
    public bool Ok { get; init; }
    /// <summary>Ok=false 時の理由。</summary>
    public string? Reason { get; init; }
    /// <summary>生成した Mermaid flowchart。</summary>
    public string Source { get; init; } = string.Empty;
    /// <summary>ループ位置。</summary>
    public IReadOnlyList<ActivityLoopInfo> Loops { get; init; } = Array.Empty<ActivityLoopInfo>();
    /// <summary>例外ハンドラ表示。</summary>
    public IReadOnlyList<string> Handlers { get; init; } = Array.Empty<string>();
    /// <summary>コミット周辺。</summary>
    public IReadOnlyList<ActivityTxPoint> TxPoints { get; init; } = Array.Empty<ActivityTxPoint>();
    /// <summary>表示ノード数。</summary>
    public int NodeCount { get; init; }
    /// <summary>実線エッジ数。</summary>
    public int EdgeCount { get; init; }
    /// <summary>意思決定数。</summary>
    public int DecisionCount { get; init; }
    /// <summary>戻り矢印数。</summary>
    public int BackEdgeCount { get; init; }
    /// <summary>例外ノード数。</summary>
    public int ExceptionNodeCount { get; init; }
    /// <summary>COMMIT 地点数。</summary>
    public int TransactionCount { get; init; }
    /// <summary>ループ境界内 COMMIT 数。</summary>
    public int CommitInLoopCount { get; init; }
    /// <summary>レーン数。</summary>
    public int LaneCount { get; init; }
    /// <summary>fold 警告文。</summary>
    public string? FoldNote { get; init; }
    /// <summary>内部モデルがサイズ上限を超えたか。</summary>
    public bool Truncated { get; init; }
}

internal sealed class ActNode
{
    public string Id = string.Empty;
    public string Label = string.Empty;
    /// <summary>
    /// Shape selects the bracket pair in WriteNodes; any value other than diamond, stadium or cyl
    /// falls back to a plain rectangle.
    /// </summary>
    public string Shape = "rect";   // rect/diamond/stadium/cyl
    /// <summary>
    /// Cls becomes the Mermaid class name. WriteClasses groups nodes by it with ordinal comparison,
    /// so names that differ only in case give separate class lines.
    /// </summary>
    public string Cls = "dgNode";
    public bool IsHandler, IsDecision, IsTx;
    public string Lane = string.Empty;
}
internal sealed class ActEdge
{
    public string From = string.Empty, To = string.Empty, Label = string.Empty;
    /// <summary>
    /// When written, IsInvisible overrides every other flag. For the arrow, IsBack wins over
    /// IsException. For styling, IsCrossLane wins over IsBack, which wins over IsException.
    /// </summary>
    public bool IsBack, IsException, IsCrossLane, IsInvisible;
}
internal sealed class ActModel
{
    public List<ActNode> Nodes = new();
    /// <summary>
    /// Edge order matters, because WriteLinkStyles uses each edge's index in this list as its
    /// linkStyle number.
    /// </summary>
    public List<ActEdge> Edges = new();
    public List<ActivityLoopInfo> Loops = new();
    public List<string> Handlers = new();
    public List<ActivityTxPoint> TxPoints = new();
    public bool Truncated;
}

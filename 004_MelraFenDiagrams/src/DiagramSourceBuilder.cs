/*
 * Turns one parsed PL/SQL object into Mermaid and PlantUML diagram sources for each DiagramKind.
 * The constructor does the shared work once. It reads statements from the source text, splits them
 * into member units, builds a control-flow graph per unit in ordinal name order, tries to build a
 * call graph, and records reading losses. Column I/O, state candidates and the DFD balance are
 * computed on first use and then cached. Build dispatches on the kind to a per-kind builder, which
 * returns either a filled DiagramView or an Unavailable one with a reason. AttachLoss then adds
 * common warnings whenever the read lost content.
 */
using MelraFen.Core.Optimization.PlSql;
using MelraFen.Core.ObjectParser;
using MelraFen.Diagrams.Activity;
using MelraFen.Diagrams.ColumnIo;
using MelraFen.Diagrams.DependencyGraph;
using MelraFen.Diagrams.Dfd;
using MelraFen.Diagrams.Erd;
using MelraFen.Diagrams.Export;
using MelraFen.Diagrams.Sequence;
using MelraFen.Diagrams.State;
using MelraFen.Diagrams.TableInOut;
using MelraFen.Core.SqlAnalysis;

namespace MelraFen.Diagrams;

/// <summary>対象オブジェクトから各種図のソースを組み立てる。
/// 入力はWP1解析器の出力（PlSqlObject / SQL分析 / ソース）のみで、DB接続もOSのFont Configも不要。</summary>
public sealed class DiagramSourceBuilder
{
    private readonly PlSqlObject _obj;
    private readonly DiagramLabels _labels;
    /// <summary>
    /// Optional per-table metadata; null means none was supplied, and the ERD legend and status
    /// switch on whether any non-empty column list is present.
    /// </summary>
    private readonly Dictionary<string, TableKeyInfo>? _keyInfos;
    private readonly Dictionary<string, List<ColumnInfo>>? _columnInfos;
    /// <summary>
    /// Reason the column metadata could not be read; it goes into the column I/O dictionary, and
    /// the ERD status shows it only when no dictionary columns exist.
    /// </summary>
    private readonly string? _columnInfoFailure;

    private readonly List<PlSqlStatement> _statements;
    private readonly List<PlSqlMemberUnit> _units;
    /// <summary>
    /// One CFG per unit, kept in ordinal unit-name order so activity selection and swimlanes always
    /// see the same sequence.
    /// </summary>
    private readonly List<(string Name, PlSqlCfg Cfg)> _cfgs;
    private readonly PlSqlCallGraph? _callGraph;
    private readonly DiagramLossInfo _loss;
    private readonly MermaidEmitter _mermaid = new();
    private readonly PlantUmlEmitter _plantUml = new();

    /// <summary>
    /// Lazily filled caches; each is computed at most once per builder, on first access through its
    /// property.
    /// </summary>
    private IReadOnlyList<StateColumnCandidate>? _stateCandidates;
    private MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoResult? _columnIo;
    private ColumnIoTableModel? _columnIoTable;
    private DfdBalanceResult? _balance;

    public DiagramSourceBuilder(
        PlSqlObject obj,
        string sourceText,
        DiagramLabels? labels,
        Dictionary<string, TableKeyInfo>? keyInfos = null,
        Dictionary<string, List<ColumnInfo>>? columnInfos = null,
        string? columnInfoFailure = null)
    {
        // A null object becomes an empty PlSqlObject, so later member accesses such as Members,
        // Name and TableAccesses need no null checks.
        _obj = obj ?? new PlSqlObject();
        _labels = labels ?? new DiagramLabels();
        _keyInfos = keyInfos;
        _columnInfos = columnInfos;
        _columnInfoFailure = columnInfoFailure;
        // Explicit source text wins; blank or whitespace-only text falls back to the object's own
        // SourceCode.
        var src = string.IsNullOrWhiteSpace(sourceText) ? _obj.SourceCode : sourceText;
        _statements = PlSqlStatementReader.Read(src, out var diag);
        // Units are named under the upper-cased object name, or under MAIN when the object has no
        // name.
        _units = PlSqlSourceSplitter.Split(_statements,
            string.IsNullOrEmpty(_obj.Name) ? "MAIN" : _obj.Name.ToUpperInvariant());
        // DrawnMembers counts every unit except those of kind BODY and is recorded beside
        // SourceMembers and the reader diagnostics.
        _loss = new DiagramLossInfo
        {
            Read = diag,
            SourceMembers = _obj.Members.Count,
            DrawnMembers = _units.Count(u => u.Kind != "BODY")
        };

        _cfgs = new List<(string, PlSqlCfg)>();
        // Ordinal name order makes the CFG list independent of how the splitter ordered units;
        // units B then A are stored as A then B.
        foreach (var u in _units.OrderBy(x => x.Name, StringComparer.Ordinal))
        {
            var cfg = new PlSqlCfgBuilder().Build(u.Name, u.Statements);
            _cfgs.Add((u.Name, cfg));
        }
        // Any exception while building the call graph leaves it null; the call-graph view then
        // reports NotAvailable, and the swimlane generator receives null.
        try { _callGraph = PlSqlCallGraph.Build(_units); } catch { _callGraph = null; }
    }

    public IReadOnlyList<PlSqlStatement> Statements => _statements;
    public IReadOnlyList<(string Name, PlSqlCfg Cfg)> Cfgs => _cfgs;
    public PlSqlCallGraph? CallGraph => _callGraph;
    public IReadOnlyList<StateColumnCandidate> StateCandidates =>
        _stateCandidates ??= new StateDiagramGenerator().FindCandidates(_obj);
    public MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoResult ColumnIo => _columnIo ??= BuildColumnIo();

    private MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoResult BuildColumnIo()
    {
        try
        {
            // Dictionary creation and analysis share one try block, so an exception from either
            // ends as a result whose DictionaryFailure holds the message; the column I/O view
            // surfaces that as an unknown-dictionary note.
            var dictionary = MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoDictionary.From(_columnInfos, _columnInfoFailure);
            return new MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoAnalyzer(MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoAnalyzer.DefaultMaxAccesses).Analyze(_units, dictionary);
        }
        catch (Exception ex)
        {
            return new MelraFen.Core.SqlAnalysis.ColumnIo.ColumnIoResult { DictionaryFailure = ex.Message };
        }
    }

    public ColumnIoTableModel ColumnIoTable => _columnIoTable ??= ColumnIoTableModel.Build(ColumnIo);
    public DfdBalanceResult Balance
    {
        get
        {
            if (_balance is not null) return _balance;
            var dfd = new DfdGenerator();
            // Uses a fresh generator without WithLimits and both DFD levels, so the cached balance
            // is the same whichever level is shown and whatever ItemsPerNode the options carry.
            _balance = dfd.CheckBalance(dfd.GenerateContext(_obj, _labels), dfd.GenerateLevel1(_obj, _labels), _labels);
            return _balance;
        }
    }

    /// <summary>その操作対象に対して利用可能な図の種類。</summary>
    public IReadOnlyList<DiagramKind> AvailableKinds(DiagramBuildOptions options)
    {
        var list = new List<DiagramKind>();
        foreach (DiagramKind k in Enum.GetValues<DiagramKind>())
        {
            // Only State and ColumnIo are filtered here; every other kind is listed even if its
            // builder later returns Unavailable. These checks also trigger the lazy candidate and
            // column I/O computations.
            if (k == DiagramKind.State && StateCandidates.Count == 0) continue;
            if (k == DiagramKind.ColumnIo && ColumnIoTable.IsEmpty) continue;
            list.Add(k);
        }
        return list;
    }

    /// <summary>このビルドで生じた精度上の損失（図全体の共通警告の元）。</summary>
    public DiagramLossInfo Loss => _loss;

    /// <summary>図の対象に使われたすべての文（解析レポートの行参照のトレード先）。
    /// 出現順・安定。</summary>
    public IReadOnlyList<(string Unit, int Line, string Kind, string Raw)> AllStatements()
    {
        // Order follows the unit list as split, then each unit's own statements, not the
        // name-sorted CFG order.
        var list = new List<(string, int, string, string)>();
        foreach (var u in _units)
            foreach (var s in u.Statements)
                list.Add((u.Name, s.Line, s.Kind.ToString(), s.Raw));
        return list;
    }


    /// <summary>種類と引数から図を組み立てる。</summary>
    public DiagramView Build(DiagramKind kind, DiagramBuildOptions options) => AttachLoss(BuildCore(kind, options ?? new DiagramBuildOptions()));

    /// <summary>図の省略・未解決がある場合に、共通の警告（タイトル＋理由）を見立てへ付す。
    /// 図が自ら印（⚠・起点/着点ゼロを表す ◆）を持たないため、ここで載せないと「崩れたことが見えず本物と区別できない」。</summary>
    private DiagramView AttachLoss(DiagramView v)
    {
        // Without loss the view is returned untouched. With loss every field is copied, the
        // Mermaid text gets a warning node, PlantUML stays as is, and Warnings holds the title
        // followed by each described reason. Unavailable views pass through here too; their null
        // Mermaid source stays null, and only Warnings and HasMissingContent change.
        if (!_loss.HasLoss) return v;
        var warnings = new List<string> { _labels.WarnMissingTitle };
        warnings.AddRange(_loss.Describe(_labels));
        return new DiagramView
        {
            Kind = v.Kind, Title = v.Title, Available = v.Available, Reason = v.Reason,
            MermaidSource = InjectWarningNode(v.MermaidSource, _labels.WarnNodeMissing),
            PlantUmlSource = v.PlantUmlSource, Graph = v.Graph, StatusNote = v.StatusNote,
            Legend = v.Legend, NodeCount = v.NodeCount, EdgeCount = v.EdgeCount,
            Warnings = warnings, HasMissingContent = true
        };
    }

    /// <summary>Mermaid 本文に、識別子の衝突しない見立て注記ノード（flowchart）または参加者（sequenceDiagram）を1つ足す。
    /// 1行目のヘッダをそのまま残すので、出力のテストで見る種類指定（"flowchart" / "sequenceDiagram"）は変わらない。</summary>
    internal static string InjectWarningNode(string? mermaid, string text)
    {
        // Blank input, null included, is returned exactly as it came.
        if (string.IsNullOrWhiteSpace(mermaid)) return mermaid!;
        var nl = mermaid.IndexOf('\n');
        // A single line has no body to insert before, so it is returned unchanged.
        if (nl < 0) return mermaid;
        var header = mermaid[..nl];
        var rest = mermaid[(nl + 1)..];
        var esc = MermaidEmitter.Esc(text);
        // For a flowchart TD header followed by an A-->B line, the result is the header, then the
        // dgLossWarn node, its classDef and class lines, then the original A-->B line.
        if (header.StartsWith("flowchart", StringComparison.Ordinal) || header.StartsWith("graph", StringComparison.Ordinal))
        {
            // 識別子はサロゲート（dgLossWarn）。名前に依存させると、併存で付く接頭辞（name__/pkg__）で図自身のノードと衝突する。
            return header + "\n    dgLossWarn[\"" + esc + "\"]\n    classDef dgLossWarn fill:#FFF3CD,stroke:#B8860B,stroke-width:2px,color:#7A5900\n    class dgLossWarn dgLossWarn\n" + rest;
        }
        if (header.StartsWith("sequenceDiagram", StringComparison.Ordinal))
        {
            return header + "\n    participant dgLossWarn as " + esc + "\n" + rest;
        }
        // Other headers, such as state or ER diagrams, get no injected node; the view's Warnings
        // list is their only marker.
        return mermaid;
    }

    private DiagramView BuildCore(DiagramKind kind, DiagramBuildOptions options)
    {
        // Theme and cluster threshold from options override whatever a supplied GraphOptions held,
        // and they are written onto that same object.
        var gopts = options.GraphOptions ?? PlantUmlOptions.Readable(options.Dark);
        gopts.DarkTheme = options.Dark;
        gopts.ClusterThreshold = options.ClusterThreshold;

        switch (kind)
        {
            case DiagramKind.TableIo:
            {
                var g = new TableInOutGenerator().Generate(_obj, _keyInfos);
                return FromGraph(kind, _labels.KindTableIo, g, gopts, new[] { _labels.LegendCycle, _labels.LegendDynamic });
            }
            case DiagramKind.CallGraph:
                return BuildCallGraph(gopts);
            case DiagramKind.Activity:
                return BuildActivity(options);
            case DiagramKind.Swimlane:
                return BuildSwimlane(options);
            case DiagramKind.Sequence:
                return BuildSequence(options);
            case DiagramKind.DfdContext:
                return BuildDfd(kind, false, gopts, options);
            case DiagramKind.DfdLevel1:
                return BuildDfd(kind, true, gopts, options);
            case DiagramKind.Component:
            {
                var g = new ComponentDiagramGenerator().Generate(_obj, _labels);
                return FromGraph(kind, _labels.KindComponent, g, gopts, new[] { _labels.LegendCycle });
            }
            case DiagramKind.Erd:
                return BuildErd();
            case DiagramKind.State:
                return BuildState(options);
            case DiagramKind.ColumnIo:
                return BuildColumnIoView(options, gopts);
            default:
                // Any kind without a case here is reported as not available instead of throwing.
                return Unavailable(kind, _labels.KindName(kind), _labels.NotAvailable);
        }
    }

    // ---------- 共通組み立て ----------

    private DiagramView FromGraph(DiagramKind kind, string title, DiagramGraph graph, PlantUmlOptions gopts, IReadOnlyList<string> legend)
    {
        // A graph with no nodes yields an Unavailable view, so neither emitter runs on empty
        // input.
        if (graph.Nodes.Count == 0)
            return Unavailable(kind, title, _labels.EmptyGraph);

        // TitleOverride is set on the shared options before both emitters run, so Mermaid and
        // PlantUML carry the same title.
        gopts.TitleOverride = graph.Title;
        var mm = _mermaid.Emit(graph, gopts);
        var pu = _plantUml.Emit(graph, gopts);
        // Counts come from the Mermaid result. For example, 12 nodes, 15 edges and 8 nodes folded
        // into 2 clusters give "12 / 15 · 8→2". A crossing change from 9 to 4 then appends " ·
        // 9→4".
        var status = mm.ClusterCount > 0 ? $"{mm.NodeCount} / {mm.EdgeCount} · {mm.ClusteredNodeCount}→{mm.ClusterCount}" : $"{mm.NodeCount} / {mm.EdgeCount}";
        if (mm.CrossingsBefore != mm.CrossingsAfter) status += $" · {mm.CrossingsBefore}→{mm.CrossingsAfter}";
        return new DiagramView
        {
            Kind = kind, Title = title, Available = true,
            MermaidSource = mm.Source, PlantUmlSource = pu.Source,
            Graph = graph, StatusNote = status, Legend = legend,
            NodeCount = mm.NodeCount, EdgeCount = mm.EdgeCount
        };
    }

    private DiagramView BuildCallGraph(PlantUmlOptions gopts)
    {
        if (_callGraph is null)
            return Unavailable(DiagramKind.CallGraph, _labels.KindCallGraph, _labels.NotAvailable);
        // The graph title joins the object name and the call-graph label; FromGraph later copies
        // it into TitleOverride.
        var g = new CallGraphDiagramGenerator().Generate(_callGraph, _obj.Name + " — " + _labels.KindCallGraph);
        return FromGraph(DiagramKind.CallGraph, _labels.KindCallGraph, g, gopts, new[] { _labels.LegendCycle, _labels.LegendBackEdge });
    }

    private DiagramView BuildActivity(DiagramBuildOptions options)
    {
        // Picks the complete CFG with the most blocks, with ties broken by ordinal name. With A
        // complete at 5 blocks, B incomplete at 8 and C complete at 5, A is chosen.
        var pick = _cfgs.Where(c => c.Cfg.IsComplete).OrderByDescending(c => c.Cfg.Blocks.Count).ThenBy(c => c.Name, StringComparer.Ordinal).FirstOrDefault();
        // When no CFG is complete, FirstOrDefault yields the default tuple, whose Cfg is null.
        if (pick.Cfg is null)
        {
            // The first non-empty IncompleteReason in name order explains the failure. With no
            // reason at all, including when there are no units, the view just says the graph is
            // empty.
            var reason = _cfgs.Select(c => c.Cfg?.IncompleteReason).FirstOrDefault(r => !string.IsNullOrEmpty(r));
            return Unavailable(DiagramKind.Activity, _labels.KindActivity,
                reason is null ? _labels.EmptyGraph : string.Format(_labels.CfgIncomplete, reason));
        }
        var gen = new CfgActivityGenerator().WithLimits(options.StatementsPerNode, options.ConditionLength, options.LaneLimit);
        var res = gen.Generate(pick.Cfg, _labels, options.Dark);
        if (!res.Ok)
            return Unavailable(DiagramKind.Activity, _labels.KindActivity, res.Reason ?? _labels.EmptyGraph);
        // Status shows the chosen unit and counts of decisions, back edges, exception nodes and
        // transactions, plus commit-in-loop and truncation markers only when present. This view
        // carries no PlantUML source.
        var status = $"{pick.Name} · ◇{res.DecisionCount} · ⟳{res.BackEdgeCount} · ⬥{res.ExceptionNodeCount} · ◆{res.TransactionCount}";
        if (res.CommitInLoopCount > 0) status += $" · ⚠{res.CommitInLoopCount}";
        if (res.Truncated) status += " · …";
        return new DiagramView
        {
            Kind = DiagramKind.Activity, Title = _labels.KindActivity, Available = true,
            MermaidSource = res.Source, StatusNote = status,
            Legend = new[] { _labels.LegendException, _labels.LegendTransaction, _labels.LegendBackEdge },
            NodeCount = res.NodeCount, EdgeCount = res.EdgeCount
        };
    }

    private DiagramView BuildSwimlane(DiagramBuildOptions options)
    {
        var gen = new CfgActivityGenerator().WithLimits(options.StatementsPerNode, options.ConditionLength, options.LaneLimit);
        // The swimlane view draws all CFGs at once along the chosen axis; the call graph may be
        // null here.
        var res = gen.GenerateSwimlane(_cfgs, options.Axis, _labels, options.Dark, _callGraph);
        if (!res.Ok)
            return Unavailable(DiagramKind.Swimlane, _labels.KindSwimlane, res.Reason ?? _labels.EmptyGraph);
        var status = $"{_labels.AxisName(options.Axis)} · {res.LaneCount}";
        if (res.FoldNote is not null) status += " · " + res.FoldNote;
        return new DiagramView
        {
            Kind = DiagramKind.Swimlane, Title = _labels.KindSwimlane, Available = true,
            MermaidSource = res.Source, StatusNote = status,
            Legend = new[] { _labels.LegendSubgraphApprox, _labels.LegendException, _labels.LegendTransaction },
            NodeCount = res.NodeCount, EdgeCount = res.EdgeCount
        };
    }

    private DiagramView BuildSequence(DiagramBuildOptions options)
    {
        var gen = new SequenceDiagramGenerator().WithLimits(options.ItemsPerNode, options.ConditionLength);
        // Sequence works from the flat statement list, not from the split units.
        var src = gen.Generate(_obj, _statements, _labels);
        if (string.IsNullOrWhiteSpace(src))
            return Unavailable(DiagramKind.Sequence, _labels.KindSequence, _labels.EmptyGraph);
        // Counts every COMMIT and ROLLBACK statement read from the source, whether or not the
        // generator draws it.
        var txCount = _statements.Count(s => s.Kind is PlSqlStatementKind.Commit or PlSqlStatementKind.Rollback);
        return new DiagramView
        {
            Kind = DiagramKind.Sequence, Title = _labels.KindSequence, Available = true,
            MermaidSource = src, StatusNote = "◆" + txCount,
            Legend = new[] { _labels.LegendTransaction }
        };
    }

    private DiagramView BuildDfd(DiagramKind kind, bool level1, PlantUmlOptions gopts, DiagramBuildOptions options)
    {
        var gen = new DfdGenerator().WithLimits(options.ItemsPerNode);
        var res = level1 ? gen.GenerateLevel1(_obj, _labels) : gen.GenerateContext(_obj, _labels);
        var title = level1 ? _labels.KindDfdLevel1 : _labels.KindDfdContext;
        // A graph with one node or none is treated as empty.
        if (res.Graph.Nodes.Count <= 1)
            return Unavailable(kind, title, _labels.EmptyGraph);
        // DFDs get their own options: clustering and edge bundling are switched off, and only the
        // dark-theme flag is taken from gopts.
        var dfdOpts = PlantUmlOptions.Readable(gopts.DarkTheme);
        dfdOpts.ClusterThreshold = 0;
        dfdOpts.BundleEdges = false;
        dfdOpts.TitleOverride = res.Graph.Title;
        var view = FromGraph(kind, title, res.Graph, dfdOpts, new[] { _labels.LegendDynamic, _labels.LegendSubgraphApprox });
        // The balance check compares both levels through the cached property, so the context and
        // level-1 views report the same result.
        var balance = Balance;
        var status = view.StatusNote + $" · ▭{res.ProcessCount} ▤{res.StoreCount} ⬭{res.ExternalCount}";
        status += " · " + (balance.Balanced ? _labels.DfdBalanced : string.Format(_labels.DfdUnbalanced, balance.Mismatches.Count));
        if (res.Unknowns.Count > 0) status += " · " + string.Format(_labels.UnknownDynamicSql, res.Unknowns.Count);
        // The view is rebuilt to replace only the status note; FromGraph has already returned an
        // available view, since the graph has more than one node.
        return new DiagramView
        {
            Kind = view.Kind, Title = view.Title, Available = true,
            MermaidSource = view.MermaidSource, PlantUmlSource = view.PlantUmlSource,
            Graph = view.Graph, StatusNote = status, Legend = view.Legend,
            NodeCount = view.NodeCount, EdgeCount = view.EdgeCount
        };
    }

    private DiagramView BuildErd()
    {
        // Columns seen in code come from the column I/O analysis, so the ERD and ColumnIo views
        // agree on which columns were used.
        var coded = CodeReferencedColumns();
        var src = new ErdGenerator().Generate(_obj, _keyInfos, _columnInfos, _labels, coded);
        if (string.IsNullOrWhiteSpace(src))
            return Unavailable(DiagramKind.Erd, _labels.KindErd, _labels.EmptyGraph);
        // Table names are counted case-insensitively by upper-casing; EMP, emp and Dept count as 2
        // tables.
        var tables = _obj.TableAccesses.Select(t => t.TableName.ToUpperInvariant()).Distinct(StringComparer.Ordinal).Count();
        // Dictionary columns count only when at least one table has a non-empty list; an empty map
        // or all-empty lists mean the columns came from code or were not read.
        var fromDict = _columnInfos is not null && _columnInfos.Values.Any(v => v is { Count: > 0 });
        // 出どころは常に示す（コード上の使われ方＝ ColumnIo と同じ結果。辞書から起こした列と混同しないため）。
        var legend = new List<string> { fromDict ? _labels.ErdLegendDictionary : coded.Count > 0 ? _labels.ErdLegendFromCode : _labels.ErdLegendUnread };
        var status = "▤" + tables;
        // The read-failure reason is shown only when no dictionary columns were drawn, so it never
        // contradicts a dictionary-based legend.
        if (!fromDict && !string.IsNullOrWhiteSpace(_columnInfoFailure))
            status += " · " + string.Format(_labels.ErdColumnsUnreadWhy, _columnInfoFailure);
        return new DiagramView
        {
            Kind = DiagramKind.Erd, Title = _labels.KindErd, Available = true,
            MermaidSource = src, StatusNote = status, Legend = legend, NodeCount = tables
        };
    }

    /// <summary>コード上で触れられた列（表名キー、列は出現順の重複なし）。図書館の正本は <see cref="ColumnIo"/> の同じ表（実線の根拠）。</summary>
    private Dictionary<string, List<string>> CodeReferencedColumns()
    {
        // Table keys compare case-insensitively and are stored upper-cased, so rows for emp and
        // EMP merge into one entry.
        var dict = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var r in ColumnIoTable.Tables)
            {
                if (string.IsNullOrWhiteSpace(r.Table)) continue;
                var key = r.Table.ToUpperInvariant();
                if (!dict.TryGetValue(key, out var cols)) dict[key] = cols = new List<string>();
                // Dictionary-sourced and blank columns are skipped, and duplicates are dropped
                // case-insensitively, keeping the first spelling. EMP rows with ENAME, ename and a
                // dictionary SAL give EMP: [ENAME].
                foreach (var c in r.Columns)
                    if (!c.FromDictionary && !string.IsNullOrWhiteSpace(c.Column) && !cols.Contains(c.Column, StringComparer.OrdinalIgnoreCase))
                        cols.Add(c.Column);
            }
        }
        catch { return dict; }
        // Tables left with no code columns are removed, so a non-empty result always has at least
        // one column. An exception above returns the partial dictionary before this pruning.
        foreach (var k in dict.Keys.ToList()) if (dict[k].Count == 0) dict.Remove(k);
        return dict;
    }

    private DiagramView BuildState(DiagramBuildOptions options)
    {
        if (StateCandidates.Count == 0)
            return Unavailable(DiagramKind.State, _labels.KindState, _labels.NotAvailable);
        // An explicit column in the options wins; otherwise the first candidate is used, which
        // exists because the empty case returned above.
        var column = options.StateColumn ?? StateCandidates[0];
        var src = new StateDiagramGenerator().Generate(_obj, column, _labels);
        if (string.IsNullOrWhiteSpace(src))
            return Unavailable(DiagramKind.State, _labels.KindState, _labels.EmptyGraph);
        return new DiagramView
        {
            Kind = DiagramKind.State, Title = _labels.KindState, Available = true,
            MermaidSource = src, StatusNote = column.Display
        };
    }

    private DiagramView BuildColumnIoView(DiagramBuildOptions options, PlantUmlOptions gopts)
    {
        var model = ColumnIoTable;
        var res = ColumnIo;
        // An empty model with no SQL statements seen means the kind does not apply. If statements
        // were seen, the empty graph is itself the answer: nothing was written.
        if (model.IsEmpty)
        {
            // 空を「未対応」と混同しない。解析した文があったのに書き込みが無ければ、それは「書き込みがない」という答え。
            return Unavailable(DiagramKind.ColumnIo, _labels.KindColumnIo,
                res.SqlStatementsSeen == 0 ? _labels.NotAvailable : _labels.EmptyGraph);
        }
        var gen = new ColumnIoDiagramGenerator();
        // Dictionary columns are passed alongside the model, so the generator can mark columns
        // that came from metadata.
        var graph = gen.Generate(_obj.Name, model, _labels, options.ColumnIo, _columnInfos);
        var legend = new[] { _labels.ColIoDeleteNoColumns, _labels.ColIoFromDictionary, _labels.LegendDynamic };
        var view = FromGraph(DiagramKind.ColumnIo, _labels.KindColumnIo, graph, gopts, legend);
        // Coverage shows statements seen, parsed and left unknown, for example 10, 8 and 2.
        var status = view.StatusNote + " · " + string.Format(_labels.ColIoCoverage, res.SqlStatementsSeen, res.SqlStatementsParsed, res.Unknowns.Count);
        // A dictionary or analysis failure is flagged here instead of hiding the view.
        if (!string.IsNullOrEmpty(res.DictionaryFailure)) status += " · " + _labels.ColIoUnknownDictionaryUnavailable;
        // Available is copied from the FromGraph view, which is false when the generated graph had
        // no nodes. In that case StatusNote is only the appended coverage text.
        return new DiagramView
        {
            Kind = view.Kind, Title = view.Title, Available = view.Available,
            MermaidSource = view.MermaidSource, PlantUmlSource = view.PlantUmlSource,
            Graph = view.Graph, StatusNote = status, Legend = view.Legend,
            NodeCount = view.NodeCount, EdgeCount = view.EdgeCount
        };
    }

    // ---------- ヘルパ ----------

    private static DiagramView Unavailable(DiagramKind kind, string title, string reason) =>
        new() { Kind = kind, Title = title, Available = false, Reason = reason };
}

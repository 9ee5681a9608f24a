using System.Text;
using System.Text.RegularExpressions;
using MelraFen.Core.Optimization.PlSql;
using MelraFen.Diagrams.Export;

namespace MelraFen.Diagrams.Activity;

/// <summary>
/// PL/SQL CFG → activity-diagram model (and Mermaid). For one routine
/// single-lane top-to-bottom: one node per basic block with statement folding, <c>decision</c>
/// diamonds for blocks ending in a conditional or loop statement from <see cref="PlSqlCfg"/>,
/// back edges flagged from the CFG's natural loops, handler (<c>EXCEPTION</c>) blocks
/// and commit/rollback tx markers. <para/>
/// <see cref="GenerateSwimlane"/> merges several members into one flowchart with one
/// <c>subgraph</c> lane per band, cross-lane <c>call L&lt;site&gt;</c> edges and
/// omitted-lane overflow to <c>…(k)</c>. <para/>
/// Trim rules: whitespace collapsed, nodes capped by
/// <see cref="StatementsPerNode"/> with <c>+N more</c>, statements trimmed to
/// <see cref="ConditionLength"/>. Per-member blocks are capped by
/// <see cref="MaxBlocks"/>. Every disclaimer note is exposed structurally
/// (<c>Truncated</c>/<c>Folded</c>, <c>Loops</c>, <c>Handlers</c>, <c>TxPoints</c>).
/// </summary>
public sealed class CfgActivityGenerator
{
    /// <summary>Per-member diagram block cap — large-input protection: a member inside this
    /// bound renders all of its blocks.</summary>
    public const int MaxBlocks = 400;
    public const int MaxConditionLength = 60;
    public const int MaxStatementsPerLabel = 4;
    public const int MaxLanes = 8;
    public const int LaneMinWidthChars = 34;

    /// <summary>Invisible source node of the lane anchor edges.</summary>
    internal const string SwimlaneSourceId = "swlSrc";

    public int LaneLimit { get; set; } = MaxLanes;

    public int StatementsPerNode { get; set; }
    public int ConditionLength { get; set; }

    /// <summary>True when any node dropped statements behind a <c>+N more</c> fold
    /// or swimlane lanes were folded.</summary>
    public bool Folded { get; private set; }

    /// <summary>Fluent limit setters applied to every subsequent generation of this
    /// generator. Returns <b>this</b> for chaining; <paramref name="laneLimit"/> is
    /// <see cref="LaneLimit"/> (swimlane lane cap).</summary>
    public CfgActivityGenerator WithLimits(int statementsPerNode, int conditionLength, int laneLimit)
    {
        StatementsPerNode = statementsPerNode;
        // The values are not validated. Zero or negative limits turn capping off in Cut and in the
        // node fold.
        ConditionLength = conditionLength; LaneLimit = laneLimit;
        return this;
    }

    public ActivityDiagramResult Generate(PlSqlCfg cfg, DiagramLabels labels, bool dark = false)
    {
        // Null labels fall back to the default label set.
        labels ??= new DiagramLabels();
        if (cfg == null)
            return new ActivityDiagramResult { Ok = false, Reason = labels.EmptyGraph };
        if (!cfg.IsComplete)
            return new ActivityDiagramResult { Ok = false, Reason = string.Format(labels.CfgIncomplete, cfg.IncompleteReason ?? "?") };
        if (cfg.Blocks.Count == 0)
            return new ActivityDiagramResult { Ok = false, Reason = labels.EmptyGraph };
        var m = BuildModel(cfg, labels);
        var sb = new StringBuilder();
        sb.AppendLine("flowchart TD");
        ActivityMermaidWriter.WriteNodes(sb, m, "    ");
        sb.AppendLine();
        ActivityMermaidWriter.WriteEdges(sb, m, "    ");
        ActivityMermaidWriter.WriteClasses(sb, m, "    ");
        ActivityMermaidWriter.WriteLinkStyles(sb, m, "    ");
        sb.AppendLine();
        // Theme-specific Mermaid class-def block.
        sb.AppendLine(MiniSpec.MiniSpecTokens.MermaidClassDefs(dark));
        // A single-member diagram reports a lane count of 0.
        return Finish(sb.ToString(), m, labels, 0, null);
    }

    internal static ActivityDiagramResult Finish(string source, ActModel m,
        DiagramLabels labels, int laneCount, string? foldNote) => new()
    {
        Source = source, Ok = true, Reason = null,
        NodeCount = m.Nodes.Count, EdgeCount = m.Edges.Count,
        DecisionCount = m.Nodes.Count(n => n.IsDecision),
        BackEdgeCount = m.Edges.Count(e => e.IsBack),
        ExceptionNodeCount = m.Nodes.Count(n => n.IsHandler),
        TransactionCount = m.Nodes.Count(n => n.IsTx),
        CommitInLoopCount = m.TxPoints.Count(t => t.IsCommit && t.InLoop),
        LaneCount = laneCount, FoldNote = foldNote,
        Truncated = m.Truncated, Loops = m.Loops, Handlers = m.Handlers,
        TxPoints = m.TxPoints,
    };

    /// <summary>Normalizes a statement body for display: line breaks → spaces,
    /// collapse space runs (keeps <c>:bind</c> and <c>q‘…’</c> verbatim), and strips a
    /// single trailing <c>;</c> terminator. One deterministic rule shared by the single-member
    /// and swimlane generators.</summary>
    public static string Norm(string? raw)
    {
        var s = (raw ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        while (s.Contains("  ", StringComparison.Ordinal)) s = s.Replace("  ", " ", StringComparison.Ordinal);
        // Only one trailing semicolon is removed, so "x;;" becomes "x;".
        if (s.EndsWith(";", StringComparison.Ordinal)) s = s[..^1];
        return s;
    }

    /// <summary>Trims <paramref name="raw"/> (see <see cref="Norm"/>) to a
    /// <paramref name="limit"/>-char budget with a deterministic <c>…</c> cut (no-op
    /// when the limit is 0 or the text is short enough).</summary>
    public static string Trim(string? raw, int limit)
    {
        var s = Norm(raw);
        if (limit <= 0 || s.Length <= limit) return s;
        // Keeps limit−1 characters and appends the ellipsis, so the result is exactly limit
        // characters long. For example, with limit 60 a 100-char statement becomes 59 chars plus
        // "…". With limit 1, only "…" remains.
        return s[..(limit - 1)] + "…";
    }

    public static string Trim(string? raw) => Trim(raw, MaxConditionLength);

    /// <summary>Multi-member swimlane diagram — one <c>subgraph</c> lane per band of the
    /// <paramref name="axis"/>: call depth (<see cref="SwimlaneAxis.Depth"/>), first
    /// owner-qualified data target (<see cref="SwimlaneAxis.Data"/>), normal/exception path
    /// (<see cref="SwimlaneAxis.Exception"/>), or one lane per member otherwise. Lanes beyond
    /// <see cref="LaneLimit"/> fold into one <c>…(k)</c> lane; call-graph edges between drawn
    /// members become cross-lane <c>call L&lt;line&gt;</c> edges. Each lane lays out
    /// top-to-bottom (<c>direction TB</c>).</summary>
    public ActivityDiagramResult GenerateSwimlane(
        IReadOnlyList<(string member, PlSqlCfg cfg)> cfgs,
        SwimlaneAxis axis, DiagramLabels labels, bool dark = false,
        PlSqlCallGraph? callGraph = null)
    {
        labels ??= new DiagramLabels();
        if (cfgs == null || cfgs.Count == 0)
            return new ActivityDiagramResult { Ok = false, Reason = labels.EmptyGraph };
        // Null, incomplete and empty CFGs are left out silently as long as at least one member can
        // be drawn.
        var banded = cfgs.Where(c => c.cfg != null && c.cfg.IsComplete && c.cfg.Blocks.Count > 0).ToList();
        if (banded.Count == 0)
        {
            // Surface the first incomplete member's reason instead of an opaque EmptyGraph.
            var badReason = cfgs.Select(c => c.cfg?.IncompleteReason).FirstOrDefault(r => !string.IsNullOrEmpty(r));
            return new ActivityDiagramResult { Ok = false,
                Reason = badReason == null ? labels.EmptyGraph : string.Format(labels.CfgIncomplete, badReason) };
        }

        // Per-member lane assignment by axis.
        var laneOf = new Dictionary<string, string>(StringComparer.Ordinal);
        switch (axis)
        {
            case SwimlaneAxis.Depth:
            {
                // Lane per call depth: BFS distance from the root members of the call
                // graph; members not reached stay at depth 0.
                var depth = ComputeCallDepth(banded.Select(c => c.member).ToList(), callGraph);
                foreach (var c in banded)
                    laneOf[c.member] = $"{labels.LaneDepth} {(depth.TryGetValue(c.member.ToUpperInvariant(), out var d) ? d : 0)}";
                break;
            }
            case SwimlaneAxis.Data:
                // Lane per owner: the first owner-qualified FROM/INTO/UPDATE/JOIN/MERGE INTO
                // target among the member's statements; members without one share the '—' lane.
                foreach (var c in banded)
                {
                    var contrib = c.cfg.Statements.Select(s => OwnerPrefixOf(s.Text)).OfType<string>().ToList();
                    // Only the first qualified target in statement order decides the lane. Members
                    // with none share the "—" lane.
                    laneOf[c.member] = contrib.FirstOrDefault() ?? "—";
                }
                break;
            case SwimlaneAxis.Exception:
                // Members with an exception handler go to the exception-path lane, all others
                // to the normal-path lane.
                foreach (var c in banded)
                    laneOf[c.member] = c.cfg.Statements.Any(s => s.Kind is PlSqlStatementKind.Handler or PlSqlStatementKind.Exception)
                        ? labels.LaneExceptionPath : labels.LaneNormalPath;
                break;
            default:
                foreach (var c in banded) laneOf[c.member] = c.member;
                break;
        }
        var lanes = laneOf.Values.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
        string? foldNote = null;
        // A LaneLimit of 0 or below disables folding entirely.
        if (LaneLimit > 0 && lanes.Count > LaneLimit)
        {
            // One shared overflow lane '…(k)' collects the lanes beyond the limit.
            var kept = lanes.Take(LaneLimit - 1).ToHashSet(StringComparer.Ordinal);
            var others = "…(" + (lanes.Count - (LaneLimit - 1)) + ")";
            foreach (var k in laneOf.Keys.ToList())
                if (!kept.Contains(laneOf[k])) laneOf[k] = others;
            foldNote = string.Format(labels.LaneFolded, lanes.Count, LaneLimit);
            Folded = true;
            // Lanes are recomputed after folding so the lane indices used for the subgraphs match
            // the folded set.
            lanes = laneOf.Values.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        // Merge every banded member's model into one Mermaid flowchart: IDs are prefixed
        // per member so equally-named internal blocks across members stay distinct;
        // cross-lane call edges (caller start → callee entry) are added below.
        var m = new ActModel();
        // Lookup ignores case so call-graph names match drawn members regardless of casing.
        var startOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (mem, cfg) in banded.OrderBy(x => x.member, StringComparer.Ordinal))
        {
            var bm = BuildModel(cfg, labels, lanePrefix: mem);
            var lane = laneOf[mem];
            foreach (var node in bm.Nodes) { node.Lane = lane; m.Nodes.Add(node); }
            m.Edges.AddRange(bm.Edges);
            m.Loops.AddRange(bm.Loops);
            m.Handlers.AddRange(bm.Handlers);
            m.TxPoints.AddRange(bm.TxPoints);
            m.Truncated |= bm.Truncated;
            // This id matches the start node BuildModel emits, because both come from SafeId of
            // the same member key.
            startOf[mem] = SafeId(mem) + "_start";
        }
        // Cross-lane call edges: caller start → callee entry, only for call-graph edges
        // between two distinct drawn members.
        var lanesNodeIds = new HashSet<string>(m.Nodes.Select(n => n.Id), StringComparer.Ordinal);
        if (callGraph != null)
            foreach (var fromKv in callGraph.Edges.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                var (caller, callees) = fromKv;
                foreach (var callee in callees.OrderBy(x => x, StringComparer.Ordinal))
                    if (startOf.TryGetValue(caller, out var csrc) && startOf.TryGetValue(callee, out var cdst)
                        && !string.Equals(caller, callee, StringComparison.OrdinalIgnoreCase))
                    {
                        var cfgCaller = banded.FirstOrDefault(u => string.Equals(u.member, caller, StringComparison.OrdinalIgnoreCase));
                        // Returns 0 when no call statement names the callee, and the edge label is
                        // then just "call".
                        var callSite = FindCallSiteLine(cfgCaller.cfg, callee);
                        // Callee entry block when drawn, else the callee's start node.
                        var calleeCfgNode = banded.FirstOrDefault(u => string.Equals(u.member, callee, StringComparison.OrdinalIgnoreCase)).cfg;
                        string? anchor = calleeCfgNode == null ? null
                            : BlockId(SafeId(callee), calleeCfgNode.EntryBlock);
                        // When the callee's entry block was not drawn, the edge falls back to the
                        // callee's start node.
                        if (anchor == null || !lanesNodeIds.Contains(anchor)) anchor = cdst;
                        m.Edges.Add(new ActEdge { From = csrc, To = anchor,
                            Label = callSite > 0 ? $"call L{callSite}" : "call",
                            IsCrossLane = true });
                    }
            }

        // One invisible source node feeds a transparent anchor per lane and every member's
        // start node.
        var merged = new ActModel();
        // A run of spaces forces each lane to be at least this many characters wide. The anchor
        // nodes carry it as an invisible label.
        var swStart = new string(' ', LaneMinWidthChars);
        for (int i = 0; i < lanes.Count; i++)
        {
            var lane = lanes[i];
            merged.Nodes.Add(new ActNode
            {
                Id = $"swlTop{i}",
                Label = swStart,
                Cls = "swlAnchor",
                Lane = lane,
            });
            merged.Edges.Add(new ActEdge { From = SwimlaneSourceId, To = $"swlTop{i}", IsInvisible = true });
            foreach (var mem in laneOf.Where(kv => string.Equals(kv.Value, lane, StringComparison.Ordinal)).Select(kv => kv.Key).OrderBy(x => x, StringComparer.Ordinal))
            {
                var s = SafeId(mem) + "_start";
                // An invisible edge is added only when the member's start node exists in the
                // merged model.
                if (lanesNodeIds.Contains(s)) merged.Edges.Add(new ActEdge { From = SwimlaneSourceId, To = s, IsInvisible = true });
            }
        }

        var sb = new StringBuilder();
        sb.AppendLine("flowchart TD");
        sb.AppendLine($"    {SwimlaneSourceId}[\"{swStart}\"]");
        for (int i = 0; i < lanes.Count; i++)
        {
            // Per-lane local layout: a member's intra-lane chain renders vertically.
            sb.AppendLine($"    subgraph lane{i}[\"{MermaidEmitter.Esc(lanes[i])}\"]");
            sb.AppendLine("        direction TB");
            // Lane anchor first, then the lane's nodes.
            ActivityMermaidWriter.WriteNodes(sb, new ActModel { Nodes = merged.Nodes
                .Where(n => n.Id == $"swlTop{i}").ToList() }, "        ");
            ActivityMermaidWriter.WriteNodes(sb, new ActModel { Nodes = m.Nodes
                .Where(n => n.Lane == lanes[i]).ToList() }, "        ");
            sb.AppendLine("    end");
        }
        sb.AppendLine();
        ActivityMermaidWriter.WriteEdges(sb, m, "    ");
        // Invisible anchor edges are written after the real edges.
        ActivityMermaidWriter.WriteEdges(sb, merged, "    ");
        ActivityMermaidWriter.WriteClasses(sb, m, "    ");
        ActivityMermaidWriter.WriteLinkStyles(sb, m, "    ");
        // Both the lane anchors and the shared source are put in the transparent class so they
        // take up space without being seen.
        sb.AppendLine($"    class {string.Join(",", merged.Nodes.Select(n => n.Id))},{SwimlaneSourceId} swlAnchor");
        sb.AppendLine();
        // Theme class-def block.
        sb.AppendLine(MiniSpec.MiniSpecTokens.MermaidClassDefs(dark));
        // The fully transparent colour hides the anchor text. This line comes after the theme
        // block, so it is always emitted in both themes.
        sb.AppendLine("    classDef swlAnchor fill:none,stroke:none,color:#00000000");
        return Finish(sb.ToString(), m, labels, lanes.Count, foldNote);
    }

    private ActModel BuildModel(PlSqlCfg cfg, DiagramLabels labels, string lanePrefix = "")
    {
        var m = new ActModel();
        // A routine without a member name is shown and recorded as MAIN.
        var member = string.IsNullOrEmpty(cfg.MemberName) ? "MAIN" : cfg.MemberName;
        // Multi-member diagram: the lane prefix also prefixes the Mermaid IDs.
        var prefix = SafeId(lanePrefix.Length > 0 ? lanePrefix : member);
        // Loop metadata: natural-loop header → its loop record (the deepest wins
        // for loops that share a header id).
        var headers = cfg.Loops.GroupBy(l => l.Header)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Depth).First());
        // Latch→header back-edge set.
        var backEdges = new HashSet<(int latch, int header)>(cfg.Loops.Select(l => (l.Latch, l.Header)));
        // Loop summary in header order for the loop-explanation table.
        foreach (var l in cfg.Loops.OrderBy(l => l.Header))
        {
            var h = l.HeaderStatement;
            m.Loops.Add(new ActivityLoopInfo(member, h?.Line ?? 0, l.Depth,
                h?.Kind.ToString() ?? "Loop", Norm(h?.Raw)));
        }

        // Blocks are ordered by id before the cap, so truncation always keeps the lowest-numbered
        // blocks.
        var blocks = cfg.Blocks.OrderBy(b => b.Id).ToList();

        // Draw-size budget: a diagram too large for Mermaid degrades to an
        // explicit "truncated" flag instead of a hidden renderer error.
        if (blocks.Count > MaxBlocks)
        {
            blocks = blocks.Take(MaxBlocks).ToList();
            m.Truncated = true;
        }
        var inDiagram = new HashSet<int>(blocks.Select(b => b.Id));
        var start = $"{prefix}_start";
        m.Nodes.Add(new ActNode { Id = start,
            Label = MermaidEmitter.Esc($"▶ {labels.Start} · {member}"), Shape = "stadium", Cls = "dgTerm", Lane = lanePrefix });

        foreach (var b in blocks)
        {
            var node = BuildBlockNode(prefix, b, cfg, headers, labels, member, m);
            node.Lane = lanePrefix;
            m.Nodes.Add(node);
        }
        m.Edges.Add(new ActEdge { From = start, To = BlockId(prefix, cfg.EntryBlock) });

        // Blocks holding an exception handler: edges into them are flagged as exception edges.
        var exceptionBlocks = new HashSet<int>();
        foreach (var b in blocks)
        {
            if (b.Statements.Any(s => s.Kind is PlSqlStatementKind.Handler or PlSqlStatementKind.Exception))
                exceptionBlocks.Add(b.Id);
        }

        var exitBlocks = new HashSet<int>();
        foreach (var b in blocks)
        {
            // Successors outside the drawn (possibly truncated) block set are dropped. A block
            // whose successors are all cut off becomes an exit and is wired to the end node.
            var targets = b.Successors.Where(inDiagram.Contains).Distinct().OrderBy(x => x).ToList();
            // A block with no drawn successor connects to the end node and gets no outgoing block
            // edges.
            if (targets.Count == 0) { exitBlocks.Add(b.Id); continue; }
            var tail = b.Statements.Count > 0 ? b.Statements[^1] : null;
            var conditional = tail != null && IsDecisionKind(tail.Kind);
            for (int i = 0; i < targets.Count; i++)
            {
                var lbl = string.Empty;
                // Branch labels follow ascending target block id. The lowest id is "Y", the
                // highest is "N", and middle targets get their index. For example, three targets
                // are labelled Y, 1, N. Two-way labels appear only when the block's last statement
                // is a decision kind.
                if (conditional && targets.Count >= 2)
                    lbl = i == 0 ? "Y" : (i == targets.Count - 1 ? "N" : i.ToString());
                m.Edges.Add(new ActEdge { From = BlockId(prefix, b.Id), To = BlockId(prefix, targets[i]),
                    Label = lbl, IsBack = backEdges.Contains((b.Id, targets[i])),
                    IsException = exceptionBlocks.Contains(targets[i]) });
            }
        }

        var end = $"{prefix}_end";
        m.Nodes.Add(new ActNode { Id = end, Label = MermaidEmitter.Esc($"■ {labels.End}"), Shape = "stadium", Cls = "dgTerm", Lane = lanePrefix });
        foreach (var e in exitBlocks.Distinct().OrderBy(x => x))
            m.Edges.Add(new ActEdge { From = BlockId(prefix, e), To = end });
        return m;
    }

    private ActNode BuildBlockNode(string prefix, PlSqlBasicBlock b, PlSqlCfg cfg,
        Dictionary<int, PlSqlNaturalLoop> headers, DiagramLabels labels, string member, ActModel m)
    {
        var node = new ActNode { Id = BlockId(prefix, b.Id) };
        // A block with no statements is drawn as a plain "B<id>" node in terminal style.
        if (b.Statements.Count == 0) { node.Label = MermaidEmitter.Esc($"B{b.Id}"); node.Cls = "dgTerm"; return node; }
        var tail = b.Statements[^1];
        var lines = new List<string>();

        if (headers.TryGetValue(b.Id, out var loop))
        {
            var header = loop.HeaderStatement;
            lines.Add($"⟳ {labels.LoopHead} L{header?.Line ?? b.FirstLine} · {labels.DepthLabel} {loop.Depth}");
            node.Shape = "rect"; node.Cls = "dgLoop";
        }

        // A StatementsPerNode of 0 or below means no per-node cap. That is the default until
        // WithLimits sets it.
        var cap = StatementsPerNode > 0 ? StatementsPerNode : b.Statements.Count;
        foreach (var s in b.Statements.Take(cap))
        {
            var text = DescribeStatement(s, cfg, labels, member, m);
            if (text != null) lines.Add(text);
        }
        // The fold line reports how many statements were hidden. For example, 7 statements with
        // cap 4 shows four statements and then "+3 more".
        if (b.Statements.Count > cap)
        {
            lines.Add(string.Format(labels.FoldMore, b.Statements.Count - cap));
            Folded = true;
        }
        // When every shown statement is structural and yields no text, the block's first line
        // number stands in as the label.
        if (lines.Count == 0) lines.Add($"L{b.FirstLine}");

        // Block tx styling looks at the full block, not only the trailing statement.
        if (b.Statements.Any(s => s.Kind == PlSqlStatementKind.Rollback)) { node.Cls = "dgRollback"; node.IsTx = true; }
        else if (b.Statements.Any(s => s.Kind == PlSqlStatementKind.Transaction)) { node.Cls = "dgTx"; node.IsTx = true; }
        else if (b.Statements.Any(s => s.Kind is PlSqlStatementKind.Handler or PlSqlStatementKind.Exception or PlSqlStatementKind.WhenOthersThenNull)) { node.Cls = "dgExc"; node.IsHandler = true; }
        else if (b.Statements.Any(s => s.Kind == PlSqlStatementKind.Dynamic)) node.Cls = "dgDyn";

        // Transaction and handler blocks keep their own style and never become diamonds, even when
        // they end in a decision statement.
        if (IsDecisionKind(tail.Kind) && !node.IsTx && !node.IsHandler)
        { node.Shape = "diamond"; node.IsDecision = true; if (node.Cls == "dgNode") node.Cls = "dgDecision"; }

        node.Label = string.Join("<br/>", lines.Select(MermaidEmitter.Esc));
        return node;
    }

    private string? DescribeStatement(PlSqlStatement st, PlSqlCfg cfg, DiagramLabels labels, string member, ActModel m)
    {
        switch (st.Kind)
        {
            // Control-flow headers are drawn as dedicated diamonds on their block's tail.
            case PlSqlStatementKind.If:
            case PlSqlStatementKind.Case:
            case PlSqlStatementKind.WhenThen:
            case PlSqlStatementKind.Goto:
            case PlSqlStatementKind.GotoLabel:
                return $"◇ {Cut(st.Raw)} (L{st.Line})";
            case PlSqlStatementKind.Loop:
            case PlSqlStatementKind.While:
            case PlSqlStatementKind.ForInteger:
            case PlSqlStatementKind.ForCursor:
                return $"⟳ {Cut(st.Raw)} (L{st.Line})";
            case PlSqlStatementKind.Transaction:
            {
                // A commit counts as in-loop when any natural loop encloses its statement index.
                // This feeds CommitInLoopCount.
                var inLoop = cfg.InnermostLoopOf(st.Index) != null;
                m.TxPoints.Add(new ActivityTxPoint(member, st.Line, true, inLoop));
                return inLoop ? $"◆ {labels.Commit} (L{st.Line}) ⚠ {labels.CommitInLoopWarn}" : $"◆ {labels.Commit} (L{st.Line})";
            }
            case PlSqlStatementKind.Rollback:
                // A rollback is recorded with IsCommit false, so it never adds to
                // CommitInLoopCount.
                m.TxPoints.Add(new ActivityTxPoint(member, st.Line, false, cfg.InnermostLoopOf(st.Index) != null));
                return $"◆ {labels.Rollback} (L{st.Line})";
            case PlSqlStatementKind.Handler:
            case PlSqlStatementKind.Exception:
                // Only Handler and Exception statements go into the handler list. WHEN OTHERS THEN
                // NULL is drawn but not listed.
                m.Handlers.Add($"L{st.Line} {Norm(st.Raw)}");
                return $"⬥ {Cut(st.Raw)} (L{st.Line})";
            case PlSqlStatementKind.WhenOthersThenNull:
                return $"⬥ {Cut(st.Raw)} (L{st.Line})";
            case PlSqlStatementKind.Dynamic:
                return $"⚡ {Cut(st.Raw)} (L{st.Line})";
            case PlSqlStatementKind.Call:
                return $"▭ {Cut(st.Raw)} (L{st.Line})";
            case PlSqlStatementKind.Dml:
            case PlSqlStatementKind.Ddl:
            case PlSqlStatementKind.VariableDecl:
            case PlSqlStatementKind.CursorDecl:
            case PlSqlStatementKind.DynTail:
            case PlSqlStatementKind.Declaration:
            case PlSqlStatementKind.Pragma:
            case PlSqlStatementKind.Assignment:
            case PlSqlStatementKind.Return:
            case PlSqlStatementKind.Exit:
            case PlSqlStatementKind.Raise:
                return $"▭ {Cut(st.Raw)} (L{st.Line})";
            case PlSqlStatementKind.OpaqueBody:
                return $"● {Cut(st.Raw)} (L{st.Line})";
            // Structural lines are omitted from the node label.
            case PlSqlStatementKind.Else:
            case PlSqlStatementKind.EndIf:
            case PlSqlStatementKind.EndCase:
            case PlSqlStatementKind.EndLoop:
            case PlSqlStatementKind.Declare:
            case PlSqlStatementKind.Begin:
            case PlSqlStatementKind.End:
            case PlSqlStatementKind.Null:
            case PlSqlStatementKind.Label:
            case PlSqlStatementKind.Designator:
            case PlSqlStatementKind.Blank:
                return null;
            default:
                return $"{Cut(st.Raw)} (L{st.Line})";
        }
    }

    internal static bool IsDecisionKind(PlSqlStatementKind k) => k is
        PlSqlStatementKind.If or PlSqlStatementKind.Case or PlSqlStatementKind.WhenThen or
        PlSqlStatementKind.While or PlSqlStatementKind.ForInteger or PlSqlStatementKind.ForCursor or
        PlSqlStatementKind.Goto or PlSqlStatementKind.GotoLabel;

    /// <summary>
    /// Example: prefix "mPKG_P1" and block 3 give "mPKG_P1_b3".
    /// </summary>
    internal static string BlockId(string prefix, int id) => $"{prefix}_b{id}";

    /// <summary>Per-member node-id prefix — the SINGLE Mermaid-id sanitizer: every
    /// non-letter/digit char → <c>_</c> behind a fixed <c>m</c> prefix (stable for the
    /// same member name; collisions possible only across names that differ solely in
    /// non-letter/digit chars, accepted).</summary>
    internal static string SafeId(string s)
    {
        var sb = new StringBuilder(s.Length + 1);
        sb.Append('m');
        // Example: "PKG.P1" becomes "mPKG_P1". The leading m keeps ids that would otherwise start
        // with a digit letter-led.
        foreach (var ch in s) sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        return sb.ToString();
    }

    private string Cut(string? raw) => Trim(raw, ConditionLength);

    /// <summary>First source line of a call statement in <paramref name="cfg"/> that names
    /// <paramref name="callee"/> as a whole word (case-insensitive), scanned in block-id then
    /// statement order; 0 when there is none.</summary>
    internal static int FindCallSiteLine(PlSqlCfg? cfg, string callee)
    {
        if (cfg == null || string.IsNullOrWhiteSpace(callee)) return 0;
        // The callee name is escaped, so characters such as $ or # match literally. Word
        // boundaries stop a prefix match such as P1 inside P10.
        var rx = new Regex(@"\b" + Regex.Escape(callee) + @"\b", RegexOptions.IgnoreCase);
        return cfg.Blocks.OrderBy(b => b.Id)
            .SelectMany(b => b.Statements)
            .Where(s => s.Kind == PlSqlStatementKind.Call && rx.IsMatch(s.Raw ?? ""))
            .Select(s => s.Line)
            .DefaultIfEmpty(0).First();
    }

    /// <summary>Deterministic call-hierarchy DEPTH per drawn member — depth = shortest call
    /// distance (breadth-first) from a root member of the call graph (one nobody calls; the
    /// first member by name when every member is called). Each member is visited once, so
    /// recursive chains stay bounded; members not reached keep depth 0.</summary>
    private static Dictionary<string, int> ComputeCallDepth(IReadOnlyList<string> members, PlSqlCallGraph? cg)
    {
        var depth = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Every drawn member is seeded with depth 0, so members absent from the call graph still
        // get a lane.
        foreach (var mKey in members) depth[mKey.ToUpperInvariant()] = 0;   // default 0
        if (cg == null) return depth;
        // Roots = call-graph members nobody calls; when none (pure recursion),
        // fall back to the first member — the visited set then bounds every remnant.
        var called = new HashSet<string>(cg.Edges.SelectMany(kv => kv.Value), StringComparer.OrdinalIgnoreCase);
        var roots = cg.Members.Where(m => !called.Contains(m)).OrderBy(m => m, StringComparer.Ordinal).ToList();
        // When every member is called by another, the first name in ordinal order becomes the only
        // root.
        if (roots.Count == 0) roots = cg.Members.OrderBy(m => m, StringComparer.Ordinal).Take(1).ToList();
        var queue = new Queue<(string m, int d)>();
        foreach (var r in roots) queue.Enqueue((r, 0));
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (queue.Count > 0)
        {
            var (cur, d) = queue.Dequeue();
            // In breadth-first order the first visit holds the shortest distance, so later visits
            // are ignored. This also stops cycles.
            if (!visited.Add(cur)) continue;
            depth[cur] = d;
            if (cg.Edges.TryGetValue(cur, out var callees))
                foreach (var callee in callees.OrderBy(x => x, StringComparer.Ordinal))
                    queue.Enqueue((callee, d + 1));
        }
        return depth;
    }

    /// <summary>Owner prefix of the first owner-qualified FROM/INTO/UPDATE/JOIN/MERGE INTO name:
    /// <c>FROM HR.EMPLOYEES</c> → 'HR'; unqualified/CTE/subquery → null.
    /// Deterministic, schema-free.</summary>
    private static string? OwnerPrefixOf(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Captures only the identifier directly before a dot. For example, "UPDATE hr.emp" gives
        // HR, while "FROM emp" gives no match.
        var m = Regex.Match(text, @"\b(?:FROM|INTO|UPDATE|JOIN|MERGE\s+INTO)\s+([A-Za-z_$#][A-Za-z0-9_$#]*)\s*\.",
            RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }
}

/*
 * Turns a diagram graph into Mermaid flowchart text and returns it with counts of what was drawn.
 * Emit can run PlantUmlLayout to get a node order, clusters and cycle edges. It then gives every
 * node a short id and writes the nodes, inside subgraphs when clusters exist. After the nodes come
 * the edges, the class assignments, the cycle link style and the shared class definitions.
 * AppendNode and AppendEdge each write one line and feed lists that Emit owns: class pairs for the
 * later class lines, and link positions for linkStyle.
 */
using System.Text;
using MelraFen.Diagrams.MiniSpec;

namespace MelraFen.Diagrams.Export;

/// <summary>
/// DiagramGraph를 Mermaid flowchart 텍스트로 변환한다.
/// </summary>
public sealed class MermaidEmitter : IDiagramNotationEmitter
{
    public DiagramNotation Notation => DiagramNotation.Mermaid;

    public string FileExtension => ".mmd";

    public DiagramEmitResult Emit(DiagramGraph graph, PlantUmlOptions options)
    {
        // Null inputs fall back to an empty graph and the Legacy options, so a header and the
        // class definitions are still produced.
        graph ??= new DiagramGraph();
        options ??= PlantUmlOptions.Legacy;

        // Layout runs when any of the three layout options asks for it; otherwise clusters and
        // cycle edges stay empty and the crossing counts stay zero.
        PlantUmlLayoutResult? layout = options.UseHierarchicalLayout
            || options.MinimizeCrossings
            || options.ClusterThreshold > 0
                ? PlantUmlLayout.Compute(graph, options.ClusterThreshold)
                : null;

        var nodeById = graph.Nodes.GroupBy(n => n.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // With crossing minimization, nodes follow the layout order, and any node the layout did
        // not order is appended afterwards in graph order; otherwise graph order is kept.
        var orderedNodes = options.MinimizeCrossings && layout is not null
            ? layout.NodeOrder.Where(nodeById.ContainsKey).Select(id => nodeById[id])
                .Concat(graph.Nodes.Where(n => !layout.NodeOrder.Contains(n.Id, StringComparer.Ordinal)))
                .ToList()
            : graph.Nodes.ToList();

        // Short ids n0, n1, ... stand in for raw ids as Mermaid identifiers. TryAdd keeps the
        // first id for a duplicate, so numbers can skip: nodes A, A, B get n0 and n2.
        var idMap = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < orderedNodes.Count; i++)
            idMap.TryAdd(orderedNodes[i].Id, $"n{i}");

        var sb = new StringBuilder();
        sb.AppendLine(options.Direction == PlantUmlDirection.LeftToRight ? "flowchart LR" : "flowchart TD");

        var clusters = layout?.Clusters ?? Array.Empty<PlantUmlCluster>();

        // node → cluster map
        var clusterOf = new Dictionary<string, string>(StringComparer.Ordinal);
        // Cluster c becomes g{c}, the same name the subgraph header uses below and the endpoint of
        // bundled edges; a node listed in several clusters maps to the last one.
        for (int c = 0; c < clusters.Count; c++)
            foreach (var id in clusters[c].NodeIds)
                clusterOf[id] = $"g{c}";

        var classAssign = new List<(string Node, string Cls)>();

        if (clusters.Count > 0)
        {
            int gi = 0;
            foreach (var cluster in clusters)
            {
                sb.AppendLine($"    subgraph g{gi}[\"{Esc(cluster.Name)}\"]");
                gi++;
                foreach (var id in cluster.NodeIds)
                    if (nodeById.TryGetValue(id, out var n))
                        AppendNode(sb, n, idMap, classAssign, options, indent: "        ");
                sb.AppendLine("    end");
            }
            foreach (var n in orderedNodes.Where(n => !clusterOf.ContainsKey(n.Id)))
                AppendNode(sb, n, idMap, classAssign, options, indent: "    ");
        }
        else
        {
            foreach (var n in orderedNodes)
                AppendNode(sb, n, idMap, classAssign, options, indent: "    ");
        }

        sb.AppendLine();

        // Mermaid numbers links in the order they are written; linkIndex mirrors that count so
        // cycleLinks can point at cycle edges in linkStyle.
        var cycleEdges = layout?.CycleEdges ?? Array.Empty<(string, string)>();
        int cycleCount = 0;
        int bundledCount = 0;
        int linkIndex = 0;
        var cycleLinks = new List<int>();

        // An edge whose ends sit in two different clusters is only counted per ordered cluster
        // pair; edges inside one cluster, or touching an unclustered node, are drawn normally.
        if (options.BundleEdges && clusters.Count > 0)
        {
            // 서브그래프 간 엣지는 "×N" 묶음선으로 렌더. 묶음선엔 cycleLinks를 넣지 않는다.
            var bundled = new Dictionary<(string S, string T), int>();
            foreach (var edge in graph.Edges)
            {
                string? sGroup = clusterOf.TryGetValue(edge.Source, out var sg) ? sg : null;
                string? tGroup = clusterOf.TryGetValue(edge.Target, out var tg) ? tg : null;
                if (sGroup is not null && tGroup is not null && sGroup != tGroup)
                {
                    var key = (sGroup, tGroup);
                    bundled[key] = bundled.TryGetValue(key, out var c) ? c + 1 : 1;
                    bundledCount++;
                    continue;
                }
                AppendEdge(sb, edge, idMap, cycleEdges, ref cycleCount, ref linkIndex, cycleLinks);
            }
            // Bundles follow all plain edges, sorted by source then target group for stable
            // output, and each one is a single link, hence the linkIndex step. Example: three
            // edges from g0 to g1 become one thick line labelled ×3.
            foreach (var (key, cnt) in bundled
                .OrderBy(k => k.Key.S, StringComparer.Ordinal)
                .ThenBy(k => k.Key.T, StringComparer.Ordinal))
            {
                sb.AppendLine($"    {key.S} ==>|\"×{cnt}\"| {key.T}");
                linkIndex++;
            }
        }
        else
        {
            foreach (var edge in graph.Edges)
                AppendEdge(sb, edge, idMap, cycleEdges, ref cycleCount, ref linkIndex, cycleLinks);
        }

        // Pairs are grouped so each class gets one line, e.g. "class n0,n4 dgStore", with classes
        // in ordinal order.
        if (classAssign.Count > 0)
        {
            sb.AppendLine();
            foreach (var grp in classAssign.GroupBy(x => x.Cls, StringComparer.Ordinal)
                                            .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"    class {string.Join(",", grp.Select(x => x.Node))} {grp.Key}");
            }
        }

        if (cycleLinks.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"    linkStyle {string.Join(",", cycleLinks)} " +
                          $"stroke:{MiniSpecTokens.Value("--dg-cycle")},stroke-width:2px,stroke-dasharray:5 4");
        }

        // 도형 의미와 일치하는 Mermaid 클래스 정의.
        sb.AppendLine();
        sb.AppendLine(MiniSpecTokens.MermaidClassDefs(options.DarkTheme));

        // NodeCount and EdgeCount come from the input graph rather than the written text, so
        // dropped or bundled edges still count; ClusteredNodeCount sums the cluster membership
        // lists.
        return new DiagramEmitResult
        {
            Source = sb.ToString(),
            NodeCount = graph.Nodes.Count,
            EdgeCount = graph.Edges.Count,
            ClusterCount = clusters.Count,
            ClusteredNodeCount = clusters.Sum(c => c.NodeIds.Count),
            CycleEdgeCount = cycleCount,
            BundledEdgeCount = bundledCount,
            CrossingsBefore = layout?.CrossingsBefore ?? 0,
            CrossingsAfter = layout?.CrossingsAfter ?? 0,
        };
    }

    private static void AppendNode(StringBuilder sb, DiagramNode node, Dictionary<string, string> idMap,
        List<(string, string)> classAssign, PlantUmlOptions options, string indent)
    {
        if (!idMap.TryGetValue(node.Id, out var mid)) return;

        // A node counts as dynamic only when its metadata value's string form is exactly "true".
        bool isDyn = node.Meta.TryGetValue("isDynamic", out var dv) && dv?.ToString() == "true";
        bool isTuning = options.TuningNodeIds.Contains(node.Id);
        string label = Esc(node.Label);
        if (isDyn) label += " ⚡";
        // Tuning nodes get a marker and, when one is present and non-empty, their escaped tuning
        // label.
        if (isTuning)
        {
            label += " 🔴";
            if (options.TuningLabels.TryGetValue(node.Id, out var tl) && !string.IsNullOrEmpty(tl))
                label += " " + Esc(tl);
        }

        // 도형으로 노드 종류를 전달한다.
        string inner = $"\"{label}\"";
        // "external"/"actor" and "terminator" share one shape and differ only by class;
        // "process-sub" and "decision" keep their own shapes but fall to the default class below.
        string shape = node.Type switch
        {
            "table-in" or "table-out" or "table" or "store" => $"[({inner})]",     // 원통
            "external" or "actor"                            => $"([{inner}])",     // 둥근 직사각형
            "dynamic-unknown"                                => $"[/{inner}/]",     // 평행사변형
            "process-sub"                                    => $"[[{inner}]]",     // 이중 사각
            "decision"                                       => $"{{{inner}}}",     // 마름모
            "terminator"                                     => $"([{inner}])",     // 타원
            _                                                => $"[{inner}]"        // 기본 사각형
        };

        sb.AppendLine($"{indent}{mid}{shape}");

        // Types without a class case get dgDyn for dynamic nodes and dgNode otherwise.
        string cls = node.Type switch
        {
            "table-in" or "table-out" or "table" or "store" => "dgStore",
            "external" or "actor" => "dgActor",
            "dynamic-unknown" => "dgUnknown",
            "terminator" => "dgTerm",
            _ => isDyn ? "dgDyn" : "dgNode"
        };
        classAssign.Add((mid, cls));
    }

    private static void AppendEdge(StringBuilder sb, DiagramEdge edge, Dictionary<string, string> idMap,
        IReadOnlyCollection<(string S, string T)> cycleEdges, ref int cycleCount, ref int linkIndex, List<int> cycleLinks)
    {
        // An edge with either end missing from idMap writes nothing and leaves linkIndex
        // unchanged, keeping link numbering aligned.
        if (!idMap.TryGetValue(edge.Source, out var s) || !idMap.TryGetValue(edge.Target, out var t)) return;
        // The match is on the exact (source, target) pair, so a reversed edge is not a cycle edge
        // unless it is listed itself.
        bool isCyc = cycleEdges.Contains((edge.Source, edge.Target));
        // The index is recorded before linkIndex advances, so it is this edge's own position.
        if (isCyc) { cycleCount++; cycleLinks.Add(linkIndex); }

        // 실선=참조, 점선=호출(call) 또는 사이클.
        string arrow = isCyc ? "-.->" : edge.Type == "call" ? "-.->" : "-->";
        string labelPart = string.IsNullOrEmpty(edge.Label) ? string.Empty : $"|\"{Esc(edge.Label)}\"|";
        sb.AppendLine($"    {s} {arrow}{labelPart} {t}");
        linkIndex++;
    }

    /// <summary>Mermaid 라벨에서 특수문자 처리</summary>
    public static string Esc(string? text)
    {
        // Null or empty text yields an empty string. '#' must be replaced first because every
        // later replacement inserts '#': done afterwards, "#quot;" would become "#35;quot;". Every
        // kind of line break becomes a middle-dot separator, so a label stays on one line.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Mermaid는 HTML 엔티티들을 지원(#quot;, #35; 등)
        return text.Replace("#", "#35;", StringComparison.Ordinal)
                   .Replace("\"", "#quot;", StringComparison.Ordinal)
                   .Replace("{", "#123;", StringComparison.Ordinal)
                   .Replace("}", "#125;", StringComparison.Ordinal)
                   .Replace("<", "#60;", StringComparison.Ordinal)
                   .Replace(">", "#62;", StringComparison.Ordinal)
                   .Replace("|", "#124;", StringComparison.Ordinal)
                   .Replace("\r\n", " · ", StringComparison.Ordinal)
                   .Replace("\n", " · ", StringComparison.Ordinal)
                   .Replace("\r", " · ", StringComparison.Ordinal);
    }
}

/*
 * Appends Mermaid flowchart statements for an ActModel to the caller's StringBuilder, prefixing
 * each line with the given indent. Nodes, edges, class assignments and link styles are written by
 * separate methods. Link styles name edges by their index in m.Edges, so they match only when
 * WriteEdges wrote that same list in the same order.
 */
using System.Text;
using MelraFen.Diagrams.MiniSpec;

namespace MelraFen.Diagrams.Activity;

internal static class ActivityMermaidWriter
{
    internal static void WriteNodes(StringBuilder sb, ActModel m, string indent)
    {
        foreach (var n in m.Nodes)
        {
            var lbl = "\"" + n.Label + "\"";
            // For example, Shape "stadium" with Id n3 and label Start gives n3(["Start"]), while
            // an unknown shape gives n3["Start"].
            var open = n.Shape switch { "diamond" => "{", "stadium" => "([", "cyl" => "[(", _ => "[" };
            var close = n.Shape switch { "diamond" => "}", "stadium" => "])", "cyl" => ")]", _ => "]" };
            sb.AppendLine($"{indent}{n.Id}{open}{lbl}{close}");
        }
    }

    internal static void WriteEdges(StringBuilder sb, ActModel m, string indent)
    {
        foreach (var e in m.Edges)
        {
            if (e.IsInvisible)
            {
                // Invisible links carry no label and draw no line; they only affect layout.
                sb.AppendLine($"{indent}{e.From} ~~~ {e.To}");
                continue;
            }
            // A back edge is drawn thick with "==>" even when it is also flagged as an exception.
            var arrow = e.IsBack ? "==>" : (e.IsException ? "-.->" : "-->");
            // A null or empty label adds nothing. Any other label is escaped and quoted between
            // pipes, giving for example |"yes"|.
            var lab = string.IsNullOrEmpty(e.Label) ? string.Empty : $"|\"{MelraFen.Diagrams.Export.MermaidEmitter.Esc(e.Label)}\"|";
            sb.AppendLine($"{indent}{e.From} {arrow}{lab} {e.To}");
        }
    }

    internal static void WriteClasses(StringBuilder sb, ActModel m, string indent)
    {
        sb.AppendLine();
        // Groups are ordered ordinally, and Ids keep node-list order within a group. For example,
        // nodes a and c in dgNode and b in X give "class b X" before "class a,c dgNode", because
        // uppercase sorts first.
        foreach (var g in m.Nodes.GroupBy(n => n.Cls, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
            sb.AppendLine($"{indent}class {string.Join(",", g.Select(n => n.Id))} {g.Key}");
    }

    /// <summary>戻り線・例外線・レーン横断線へ意味色を適用する。</summary>
    internal static void WriteLinkStyles(StringBuilder sb, ActModel m, string indent)
    {
        var back = new List<int>(); var exc = new List<int>(); var cross = new List<int>();
        // Each edge lands in at most one list, so edges with no flag set keep Mermaid's default
        // style.
        for (int i = 0; i < m.Edges.Count; i++)
        {
            // The index i still counts skipped invisible edges, keeping the numbering aligned with
            // the lines WriteEdges wrote.
            if (m.Edges[i].IsInvisible) continue;
            if (m.Edges[i].IsCrossLane) cross.Add(i);
            else if (m.Edges[i].IsBack) back.Add(i);
            else if (m.Edges[i].IsException) exc.Add(i);
        }
        // Each category becomes a single linkStyle line. Back and cross-lane edges share a colour
        // token and differ only in width and dash pattern.
        if (back.Count > 0)
            sb.AppendLine($"{indent}linkStyle {string.Join(",", back)} stroke:{MiniSpecTokens.Value("--dg-tx")},stroke-width:2.5px");
        if (exc.Count > 0)
            sb.AppendLine($"{indent}linkStyle {string.Join(",", exc)} stroke:{MiniSpecTokens.Value("--dg-exception")},stroke-width:2px,stroke-dasharray:4 3");
        if (cross.Count > 0)
            sb.AppendLine($"{indent}linkStyle {string.Join(",", cross)} stroke:{MiniSpecTokens.Value("--dg-tx")},stroke-width:2px,stroke-dasharray:10 5");
    }
}

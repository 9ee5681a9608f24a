/*
 * Turns a PL/SQL call graph into a diagram graph with one "procedure" node per member and one
 * "call" edge per caller-callee pair. Members that appear in any reported cycle are coloured
 * differently from the rest.
 */
using MelraFen.Core.Optimization.PlSql;

namespace MelraFen.Diagrams.DependencyGraph;

public sealed class CallGraphDiagramGenerator
{
    public DiagramGraph Generate(PlSqlCallGraph callGraph, string title)
    {
        var graph = new DiagramGraph { Title = title };
        if (callGraph is null) return graph;

        // Every member of every cycle is collected into one case-insensitive set, so a member is
        // flagged however it is cased in the cycle list.
        var cycleMembers = new HashSet<string>(callGraph.Cycles.SelectMany(c => c), StringComparer.OrdinalIgnoreCase);
        foreach (var member in callGraph.Members)
        {
            // Node ids are the member name prefixed with "mem_", and edges use the same prefix, so
            // each edge points at the node ids built here.
            graph.Nodes.Add(new DiagramNode
            {
                Id = "mem_" + member,
                Label = member,
                Type = "procedure",
                Color = cycleMembers.Contains(member) ? "#F38BA8" : "#4EC9B0"
            });
        }

        foreach (var (caller, callees) in callGraph.Edges)
        {
            foreach (var callee in callees)
            {
                graph.Edges.Add(new DiagramEdge { Source = "mem_" + caller, Target = "mem_" + callee, Type = "call" });
            }
        }

        return graph;
    }
}

/*
 * Builds a call graph from a set of member units. Build reads each unit's call statements with a
 * leading-name pattern and records every match as a call site. It adds an edge only for an
 * unqualified call to another member of the same set. The adjacency lists then go through an
 * iterative Tarjan search, and a component is kept as a cycle only if it is real recursion. Names
 * are upper-cased and compared case-insensitively throughout.
 */
using System.Text.RegularExpressions;

namespace MelraFen.Core.Optimization.PlSql;

public sealed class PlSqlCallGraph
{
    /// <summary>
    /// Matches an optional one-part qualifier and a name at the start of the text, followed by '('
    /// or ';'. For "pkg.proc(1);" group 1 is pkg and group 2 is proc, and for "proc;" group 1 is
    /// empty. A name with two dots, such as a.b.c(x), does not match, so it records no site.
    /// </summary>
    private static readonly Regex RxCall = new(
        @"^\s*(?:([A-Za-z_$#][A-Za-z0-9_$#]*)\s*\.\s*)?([A-Za-z_$#][A-Za-z0-9_$#]*)\s*(?:\(|;)",
        RegexOptions.Compiled);

    public IReadOnlyList<string> Members      { get; }
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Edges { get; }
    public IReadOnlyList<PlSqlCallSite> CallSites { get; }
    public IReadOnlyList<IReadOnlyList<string>> Cycles { get; }

    private PlSqlCallGraph(List<string> members,
        Dictionary<string, IReadOnlyList<string>> edges,
        List<PlSqlCallSite> sites,
        List<IReadOnlyList<string>> cycles)
    {
        Members  = members;
        Edges    = edges;
        CallSites = sites;
        Cycles   = cycles;
    }

    public static PlSqlCallGraph Build(IReadOnlyList<PlSqlMemberUnit> units)
    {
        // Duplicates are dropped and first-seen order is kept. Every member gets an adjacency list
        // up front, so members that make no calls still appear in Edges and in the component
        // search.
        var knownMembers = units.Select(u => u.Name.ToUpperInvariant()).Distinct().ToList();
        var known        = new HashSet<string>(knownMembers, StringComparer.OrdinalIgnoreCase);
        var adj          = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in knownMembers) adj[name] = [];

        var sites = new List<PlSqlCallSite>();
        foreach (var unit in units)
        {
            var from = unit.Name.ToUpperInvariant();
            foreach (var st in unit.Statements)
            {
                if (st.Kind != PlSqlStatementKind.Call) continue;
                var m = RxCall.Match(st.Text);
                if (!m.Success) continue;
                // The site keeps the qualifier in its display name, e.g. PKG.PROC. Calls outside
                // the set are still listed as sites even though they never get an edge.
                var tgtName = m.Groups[2].Value.ToUpperInvariant();
                var pkg     = m.Groups[1].Value;
                var display = pkg.Length > 0 ? pkg.ToUpperInvariant() + "." + tgtName : tgtName;

                sites.Add(new PlSqlCallSite(from, display, st.Line, st.Index));

                // 엣지는 "같은 코드베이스 안"으로 한정 (외부 패키지·내장 호출 제외)
                if (pkg.Length == 0 && known.Contains(tgtName) && adj.TryGetValue(from, out var list)
                    && !list.Contains(tgtName))
                    list.Add(tgtName);
            }
        }

        var edges = adj.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value,
            StringComparer.OrdinalIgnoreCase);

        // A one-member component counts as a cycle only when that member has an edge to itself.
        // A->B->A gives one two-member cycle.
        var cycles = FindStronglyConnectedComponents(knownMembers, adj)
            .Where(c => c.Count >= 2 ||
                        (c.Count == 1 && adj.TryGetValue(c[0], out var a) && a.Contains(c[0],
                            StringComparer.OrdinalIgnoreCase)))
            .Select(c => (IReadOnlyList<string>)c)
            .ToList();

        return new PlSqlCallGraph(knownMembers, edges, sites, cycles);
    }

    /// <summary>Tarjan (반복 구현) — 재귀로 깊은 그래프에서 스택을 안 터뜨리려고.</summary>
    private static List<List<string>> FindStronglyConnectedComponents(
        List<string> nodes, Dictionary<string, List<string>> adj)
    {
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var low   = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var onStack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<string>();
        var result = new List<List<string>>();
        var counter = 0;

        foreach (var start in nodes)
        {
            if (index.ContainsKey(start)) continue;

            // (node, edgeIndex) 쌍으로 DFS를 비재귀화
            var work = new Stack<(string Node, int Next)>();
            // Each frame holds a member and the position of its next neighbor to examine, which
            // takes the place of a recursive call.
            work.Push((start, 0));
            index[start] = low[start] = counter++;
            stack.Push(start); onStack.Add(start);

            while (work.Count > 0)
            {
                var (node, next) = work.Pop();
                var neighbors = adj.TryGetValue(node, out var n) ? n : [];

                if (next < neighbors.Count)
                {
                    // The parent frame is pushed back before the child frame, so the child runs
                    // first and the parent later resumes at the next neighbor.
                    work.Push((node, next + 1));
                    var w = neighbors[next];
                    if (!index.ContainsKey(w))
                    {
                        index[w] = low[w] = counter++;
                        stack.Push(w); onStack.Add(w);
                        work.Push((w, 0));
                    }
                    else if (onStack.Contains(w))
                        low[node] = Math.Min(low[node], index[w]);
                }
                else
                {
                    // When all neighbors are done, the frame now on top of the work stack is the
                    // parent, because it was pushed back before this child. The child's low value
                    // is passed up to it.
                    if (work.Count > 0)
                    {
                        var parent = work.Peek().Node;
                        low[parent] = Math.Min(low[parent], low[node]);
                    }
                    // A member whose low value equals its own visit number is the root of a
                    // component. Everything above it on the stack, down to and including it, forms
                    // that component.
                    if (low[node] == index[node])
                    {
                        var scc = new List<string>();
                        string w;
                        do
                        {
                            w = stack.Pop(); onStack.Remove(w);
                            scc.Add(w);
                        } while (!w.Equals(node, StringComparison.OrdinalIgnoreCase));
                        result.Add(scc);
                    }
                }
            }
        }
        return result;
    }
}

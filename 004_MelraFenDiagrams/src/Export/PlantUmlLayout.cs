namespace MelraFen.Diagrams.Export;

/// <summary>
/// The layout pass behind <see cref="PlantUmlOptions.UseHierarchicalLayout"/>,
/// <see cref="PlantUmlOptions.MinimizeCrossings"/> and <see cref="PlantUmlOptions.ClusterThreshold"/>:
/// back edges found by a depth-first walk (the cycles), longest-path ranks over the remaining edges,
/// barycenter ordering inside each rank, and clusters by package (the qualifier before the first
/// dot of a node's label) once the graph has more nodes than the threshold.
/// The ordering is a heuristic: it never returns more crossings than the input order had, but it
/// does not promise the minimum.
/// </summary>
public static class PlantUmlLayout
{
    private const int Sweeps = 8;

    public static PlantUmlLayoutResult Compute(DiagramGraph graph, int clusterThreshold)
    {
        graph ??= new DiagramGraph();

        // Nodes by first occurrence of their id, in builder order.
        var ids = new List<string>();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var n in graph.Nodes)
        {
            if (n is null || index.ContainsKey(n.Id)) continue;
            index[n.Id] = ids.Count;
            ids.Add(n.Id);
        }

        // Edges whose two ends are known nodes, each pair once, in builder order.
        var edges = new List<(int S, int T)>();
        var seenEdges = new HashSet<(int, int)>();
        foreach (var e in graph.Edges)
        {
            if (e is null || !index.TryGetValue(e.Source, out var s) || !index.TryGetValue(e.Target, out var t)) continue;
            if (seenEdges.Add((s, t))) edges.Add((s, t));
        }

        var outs = new List<int>[ids.Count];
        for (var i = 0; i < ids.Count; i++) outs[i] = new List<int>();
        foreach (var (s, t) in edges) outs[s].Add(t);

        // ---- cycles: an edge into a node still on the walk's stack closes a cycle ----
        var cycle = new HashSet<(int, int)>();
        var state = new byte[ids.Count]; // 0 new, 1 on stack, 2 done
        for (var root = 0; root < ids.Count; root++)
        {
            if (state[root] != 0) continue;
            var stack = new Stack<(int Node, int Next)>();
            stack.Push((root, 0));
            state[root] = 1;
            while (stack.Count > 0)
            {
                var (node, next) = stack.Pop();
                if (next < outs[node].Count)
                {
                    stack.Push((node, next + 1));
                    var to = outs[node][next];
                    if (state[to] == 1) cycle.Add((node, to));
                    else if (state[to] == 0)
                    {
                        state[to] = 1;
                        stack.Push((to, 0));
                    }
                }
                else
                {
                    state[node] = 2;
                }
            }
        }

        // ---- ranks: longest path over the acyclic rest ----
        var dag = edges.Where(e => !cycle.Contains(e) && e.S != e.T).ToList();
        var indegree = new int[ids.Count];
        foreach (var (_, t) in dag) indegree[t]++;
        var rank = new int[ids.Count];
        var queue = new Queue<int>(Enumerable.Range(0, ids.Count).Where(i => indegree[i] == 0));
        var dagOut = new List<int>[ids.Count];
        for (var i = 0; i < ids.Count; i++) dagOut[i] = new List<int>();
        foreach (var (s, t) in dag) dagOut[s].Add(t);
        while (queue.Count > 0)
        {
            var u = queue.Dequeue();
            foreach (var v in dagOut[u])
            {
                rank[v] = Math.Max(rank[v], rank[u] + 1);
                if (--indegree[v] == 0) queue.Enqueue(v);
            }
        }

        // ---- order inside each rank: builder order first, then barycenter sweeps ----
        var layerCount = ids.Count == 0 ? 0 : rank.Max() + 1;
        var layers = new List<List<int>>();
        for (var r = 0; r < layerCount; r++) layers.Add(new List<int>());
        for (var i = 0; i < ids.Count; i++) layers[rank[i]].Add(i);

        // Edges between neighbouring layers, pointed down the ranks (reversed cycle edges included).
        var adjacent = edges
            .Where(e => e.S != e.T && Math.Abs(rank[e.S] - rank[e.T]) == 1)
            .Select(e => rank[e.S] < rank[e.T] ? e : (S: e.T, T: e.S))
            .Distinct()
            .ToList();

        var before = Crossings(layers, adjacent, rank);
        var best = layers.Select(l => l.ToList()).ToList();
        var bestCount = before;
        var current = layers.Select(l => l.ToList()).ToList();
        for (var sweep = 0; sweep < Sweeps && bestCount > 0; sweep++)
        {
            var down = sweep % 2 == 0;
            if (down)
                for (var r = 1; r < current.Count; r++) Reorder(current, r, r - 1, adjacent, up: false);
            else
                for (var r = current.Count - 2; r >= 0; r--) Reorder(current, r, r + 1, adjacent, up: true);
            var count = Crossings(current, adjacent, rank);
            if (count < bestCount)
            {
                bestCount = count;
                best = current.Select(l => l.ToList()).ToList();
            }
        }

        var order = best.SelectMany(l => l).Select(i => ids[i]).ToList();
        var ranks = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < ids.Count; i++) ranks[ids[i]] = rank[i];

        return new PlantUmlLayoutResult
        {
            CrossingsBefore = before,
            CrossingsAfter = bestCount,
            NodeOrder = order,
            Ranks = ranks,
            CycleEdges = edges.Where(cycle.Contains).Select(e => (ids[e.S], ids[e.T])).ToList(),
            Clusters = Clusters(graph, order, clusterThreshold)
        };
    }

    /// <summary>
    /// Sorts layer <paramref name="r"/> by the mean position of each node's neighbours in the fixed
    /// layer <paramref name="fixedLayer"/>. Nodes without such neighbours keep their place.
    /// </summary>
    private static void Reorder(List<List<int>> layers, int r, int fixedLayer, List<(int S, int T)> adjacent, bool up)
    {
        var pos = new Dictionary<int, int>();
        for (var i = 0; i < layers[fixedLayer].Count; i++) pos[layers[fixedLayer][i]] = i;
        var layer = layers[r];
        var keys = new double[layer.Count];
        for (var i = 0; i < layer.Count; i++)
        {
            var node = layer[i];
            var neighbours = up
                ? adjacent.Where(e => e.S == node && pos.ContainsKey(e.T)).Select(e => pos[e.T])
                : adjacent.Where(e => e.T == node && pos.ContainsKey(e.S)).Select(e => pos[e.S]);
            var list = neighbours.ToList();
            keys[i] = list.Count > 0 ? list.Average() : i;
        }
        layers[r] = layer.Select((n, i) => (n, k: keys[i], i))
            .OrderBy(x => x.k).ThenBy(x => x.i)
            .Select(x => x.n).ToList();
    }

    /// <summary>Pairs of edges between the same two neighbouring layers whose ends are in opposite order.</summary>
    private static int Crossings(List<List<int>> layers, List<(int S, int T)> adjacent, int[] rank)
    {
        var pos = new Dictionary<int, int>();
        foreach (var layer in layers)
            for (var i = 0; i < layer.Count; i++) pos[layer[i]] = i;
        var count = 0;
        // Only edges spanning the same pair of layers can cross each other.
        foreach (var band in adjacent.GroupBy(e => rank[e.S]))
        {
            var list = band.ToList();
            for (var a = 0; a < list.Count; a++)
            {
                for (var b = a + 1; b < list.Count; b++)
                {
                    var ds = pos[list[a].S] - pos[list[b].S];
                    var dt = pos[list[a].T] - pos[list[b].T];
                    if ((ds < 0 && dt > 0) || (ds > 0 && dt < 0)) count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Above the threshold, nodes whose labels share a package qualifier ("PKG.NAME") are grouped; a
    /// group needs at least two nodes. Clusters are named by the qualifier and sorted ordinally;
    /// their node ids follow the layout order.
    /// </summary>
    private static IReadOnlyList<PlantUmlCluster> Clusters(DiagramGraph graph, List<string> order, int threshold)
    {
        if (threshold <= 0 || order.Count <= threshold) return Array.Empty<PlantUmlCluster>();
        var byId = graph.Nodes.Where(n => n is not null).GroupBy(n => n.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var groups = new SortedDictionary<string, PlantUmlCluster>(StringComparer.Ordinal);
        foreach (var id in order)
        {
            var label = byId[id].Label ?? string.Empty;
            var dot = label.IndexOf('.');
            if (dot <= 0) continue;
            var key = label[..dot].Trim();
            if (key.Length == 0) continue;
            if (!groups.TryGetValue(key, out var cluster))
                groups[key] = cluster = new PlantUmlCluster { Name = key };
            cluster.NodeIds.Add(id);
        }
        return groups.Values.Where(c => c.NodeIds.Count >= 2).ToList();
    }
}

/*
 * Builds data-flow diagrams for one PL/SQL object at two levels and compares their boundary flows.
 * The context level has a single process "p0". Level 1 has one process per member, named p1, p2
 * and so on in member-name order, with member-to-member call edges. Both levels add the same kinds
 * of node: caller entities for the in and out parameters, one external entity per called package,
 * one store per table, and one node for non-literal dynamic SQL. Each boundary crossing is also
 * recorded as a DfdFlow, so CheckBalance can diff the two levels' flow sets.
 */
using MelraFen.Core.ObjectParser;

namespace MelraFen.Diagrams.Dfd;

public sealed class DfdGenerator
{
    /// <summary>
    /// Zero or a negative value means parameter name lists are never shortened.
    /// </summary>
    public int ItemsPerNode { get; set; }

    /// <summary>
    /// Set by NameList when any list is cut short, and it stays set for later calls on the same
    /// instance.
    /// </summary>
    public bool Folded { get; private set; }

    public DfdGenerator WithLimits(int itemsPerNode)
    {
        ItemsPerNode = itemsPerNode;
        return this;
    }

    private int Cap(int count) => ItemsPerNode > 0 ? ItemsPerNode : count;

    /// <summary>
    /// With ItemsPerNode 2 and parameters a, b, c, the result is "a, b" followed by FoldMore
    /// formatted with 1, the number of names left out.
    /// </summary>
    private string NameList(IReadOnlyList<PlSqlParameter> ps, DiagramLabels labels)
    {
        var cap = Cap(ps.Count);
        var list = string.Join(", ", ps.Take(cap).Select(p => p.Name));
        if (ps.Count <= cap) return list;
        Folded = true;
        return list + " " + string.Format(labels.FoldMore, ps.Count - cap);
    }

    public DfdResult GenerateContext(PlSqlObject obj, DiagramLabels labels)
    {
        labels ??= new DiagramLabels();
        // The title is built before the null check, so a null object still gets a titled, empty
        // graph.
        var g = new DiagramGraph { Title = $"{obj?.Name} — {labels.KindDfdContext}" };
        if (obj is null) return new DfdResult { Graph = g };

        var flows = new List<DfdFlow>();
        var unknowns = new List<string>();
        const string procId = "p0";
        g.Nodes.Add(new DiagramNode { Id = procId, Label = obj.Name, Type = "process" });

        // External entities are counted twice over: the caller entities (at most two) plus each
        // distinct called package.
        var ext = AddParameterEntities(g, obj.Parameters, procId, labels, flows);
        ext += AddExternalCallees(g, obj, procId, labels, flows);
        var st = AddStores(g, obj.TableAccesses, procId, labels, flows);
        AddUnknownDynamic(g, obj, procId, labels, unknowns);

        return new DfdResult
        {
            Graph = g,
            ExternalFlows = Normalize(flows),
            ProcessCount = 1,
            StoreCount = st,
            ExternalCount = ext,
            Unknowns = unknowns
        };
    }

    public DfdResult GenerateLevel1(PlSqlObject obj, DiagramLabels labels)
    {
        labels ??= new DiagramLabels();
        var g = new DiagramGraph { Title = $"{obj?.Name} — {labels.KindDfdLevel1}" };
        if (obj is null) return new DfdResult { Graph = g };

        // An object without members has nothing to split, so its level-1 diagram is the same as
        // its context diagram.
        if (obj.Members.Count == 0)
            return GenerateContext(obj, labels);

        var flows = new List<DfdFlow>();
        var unknowns = new List<string>();
        var nameToStoreId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var procSeq = 0;
        // The process ids are not known yet, so a null procId stops caller edges from being drawn
        // here; the loop below adds them once the members exist.
        var ext = AddParameterEntities(g, obj.Parameters, null, labels, flows);

        // Ordinal sorting fixes the process numbering. Members B and A become A→p1 and B→p2 on
        // every run.
        var members = obj.Members
            .OrderBy(m => m.Name, StringComparer.Ordinal)
            .ToList();
        var memberIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in members)
        {
            var pid = "p" + ++procSeq;
            memberIds[m.Name] = pid;
            g.Nodes.Add(new DiagramNode { Id = pid, Label = $"{m.Name} ({m.MemberType})", Type = "process-sub" });
        }

        // Caller flows attach to public members. If no member is public, every member is treated
        // as an entry point instead.
        var entryIds = members.Where(m => m.IsPublic).Select(m => memberIds[m.Name]).ToList();
        if (entryIds.Count == 0)
            entryIds = members.Select(m => memberIds[m.Name]).ToList();
        // At this point only the two caller entities carry the "external" type, because package
        // callees are added later. The "inbound" meta flag decides which way each edge points.
        foreach (var n in g.Nodes.Where(n => n.Type == "external").ToList())
        {
            var isInbound = n.Meta.TryGetValue("inbound", out var iv) && iv?.ToString() == "true";
            foreach (var p in entryIds)
            {
                if (isInbound)
                    g.Edges.Add(new DiagramEdge { Source = n.Id, Target = p, Label = labels.DfdCaller, Type = "select" });
                else
                    g.Edges.Add(new DiagramEdge { Source = p, Target = n.Id, Label = labels.DfdCallerReturn, Type = "write" });
            }
        }

        foreach (var m in members)
        {
            var selfId = memberIds[m.Name];
            foreach (var grp in m.TableAccesses
                         .GroupBy(t => t.TableName.ToUpperInvariant())
                         .OrderBy(gr => gr.Key, StringComparer.Ordinal))
            {
                // The store map is shared across members, so a table used by several members gets
                // a single store node with edges from each of them.
                var sid = EnsureStore(g, nameToStoreId, grp.Key, grp.Any(x => x.IsDynamic));
                AddStoreEdges(g, grp, sid, selfId, labels, flows);
            }
            foreach (var call in m.ProcedureCalls.OrderBy(c => c.LineNumber))
            {
                // Only calls to other members of this object become edges. Calls to names outside
                // the member set are skipped, and so are self-calls.
                if (!memberIds.TryGetValue(call.ProcedureName, out var tid) || tid == selfId) continue;
                g.Edges.Add(new DiagramEdge { Source = selfId, Target = tid, Type = "call" });
            }
        }

        // Package callees and dynamic SQL hang off the first entry member. The "p1" fallback can
        // only apply if there are no members, which the early return already rules out.
        var procId = entryIds.FirstOrDefault() ?? "p1";
        ext += AddExternalCallees(g, obj, procId, labels, flows);
        AddUnknownDynamic(g, obj, procId, labels, unknowns);

        return new DfdResult
        {
            Graph = g,
            ExternalFlows = Normalize(flows),
            ProcessCount = members.Count,
            StoreCount = nameToStoreId.Count,
            ExternalCount = ext,
            Unknowns = unknowns
        };
    }

    /// <summary>
    /// Flows found only at level 0 are listed as "L0 → L1" and flows found only at level 1 as "L1 →
    /// L0". An empty mismatch list means the levels balance. A null result counts as having no
    /// flows.
    /// </summary>
    public DfdBalanceResult CheckBalance(DfdResult level0, DfdResult level1, DiagramLabels labels)
    {
        labels ??= new DiagramLabels();
        // The set differences rely on DfdFlow equality, which compares endpoint and direction
        // together.
        var a = new HashSet<DfdFlow>(level0?.ExternalFlows ?? Array.Empty<DfdFlow>());
        var b = new HashSet<DfdFlow>(level1?.ExternalFlows ?? Array.Empty<DfdFlow>());
        var m = new List<string>();
        foreach (var f in a.Except(b).OrderBy(f => f.Endpoint, StringComparer.Ordinal))
            m.Add($"L0 → L1 : {f.Endpoint} ({(f.Inbound ? labels.DfdRead : labels.DfdWrite)})");
        foreach (var f in b.Except(a).OrderBy(f => f.Endpoint, StringComparer.Ordinal))
            m.Add($"L1 → L0 : {f.Endpoint} ({(f.Inbound ? labels.DfdRead : labels.DfdWrite)})");
        return new DfdBalanceResult { Mismatches = m };
    }

    private int AddParameterEntities(DiagramGraph graph, IReadOnlyList<PlSqlParameter> parameters,
        string procId, DiagramLabels labels, List<DfdFlow> flows)
    {
        // InOut parameters appear in both lists, so they are shown on both the inbound and the
        // return entity.
        var inputs = parameters.Where(p => p.Direction is ParameterDirection.In or ParameterDirection.InOut).ToList();
        var outputs = parameters.Where(p => p.Direction is ParameterDirection.Out or ParameterDirection.InOut).ToList();
        var count = 0;

        if (inputs.Count > 0)
        {
            const string id = "e_caller_in";
            graph.Nodes.Add(new DiagramNode
            {
                Id = id,
                Label = labels.DfdCaller + "\n" + NameList(inputs, labels),
                Type = "external",
                Meta = { ["inbound"] = "true" }
            });
            if (procId is not null)
                graph.Edges.Add(new DiagramEdge { Source = id, Target = procId, Label = labels.DfdCaller, Type = "select" });
            // Both caller flows share the endpoint «CALLER» and differ only by direction.
            flows.Add(new DfdFlow("«CALLER»", inbound: true));
            count++;
        }

        if (outputs.Count > 0)
        {
            const string id = "e_caller_out";
            graph.Nodes.Add(new DiagramNode
            {
                Id = id,
                Label = labels.DfdCallerReturn + "\n" + NameList(outputs, labels),
                Type = "external",
                Meta = { ["inbound"] = "false" }
            });
            if (procId is not null)
                graph.Edges.Add(new DiagramEdge { Source = procId, Target = id, Label = labels.DfdCallerReturn, Type = "write" });
            flows.Add(new DfdFlow("«CALLER»", inbound: false));
            count++;
        }
        return count;
    }

    private static int AddExternalCallees(DiagramGraph graph, PlSqlObject obj, string procId,
        DiagramLabels labels, List<DfdFlow> flows)
    {
        // Packages are upper-cased and de-duplicated. Calls into a package with the object's own
        // name are not treated as external.
        var externalPkgs = obj.ProcedureCalls
            .Where(c => !string.IsNullOrEmpty(c.PackageName))
            .Select(c => c.PackageName!.ToUpperInvariant())
            .Where(p => !string.Equals(p, obj.Name, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();

        foreach (var pkg in externalPkgs)
        {
            var id = "e_" + Safe(pkg);
            // Safe can map two different package names to the same id; the later one then gets no
            // node, edge or flow.
            if (graph.Nodes.Any(n => n.Id == id)) continue;
            graph.Nodes.Add(new DiagramNode { Id = id, Label = pkg, Type = "external" });
            graph.Edges.Add(new DiagramEdge { Source = procId, Target = id, Label = labels.DfdExternal, Type = "call" });
            flows.Add(new DfdFlow(pkg, inbound: false));
        }
        return externalPkgs.Count;
    }

    private static int AddStores(DiagramGraph graph, IReadOnlyList<TableAccess> accesses,
        string procId, DiagramLabels labels, List<DfdFlow> flows)
    {
        var stores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Tables are grouped by their upper-cased name, so "emp" and "EMP" become one store.
        foreach (var grp in accesses.GroupBy(t => t.TableName.ToUpperInvariant()).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var sid = EnsureStore(graph, stores, grp.Key, grp.Any(x => x.IsDynamic));
            AddStoreEdges(graph, grp, sid, procId, labels, flows);
        }
        return stores.Count;
    }

    private static string EnsureStore(DiagramGraph graph, Dictionary<string, string> stores,
        string table, bool isDynamic)
    {
        // If the table already has a store in this map, its id is reused and no new node is added.
        if (stores.TryGetValue(table, out var id)) return id;
        id = "s_" + Safe(table);
        var node = new DiagramNode { Id = id, Label = table, Type = "store" };
        if (isDynamic) node.Meta["isDynamic"] = "true";
        graph.Nodes.Add(node);
        stores[table] = id;
        return id;
    }

    private static void AddStoreEdges(DiagramGraph graph, IGrouping<string, TableAccess> grp,
        string storeId, string procId, DiagramLabels labels, List<DfdFlow> flows)
    {
        var reads = grp.Where(t => t.AccessType == TableAccessType.Select).ToList();
        // Any access that is not a Select counts as a write.
        var writes = grp.Where(t => t.AccessType != TableAccessType.Select).ToList();
        if (reads.Count > 0)
        {
            graph.Edges.Add(new DiagramEdge
            {
                Source = storeId,
                Target = procId,
                Label = (reads.Any(r => r.IsDynamic) ? "⚡" : string.Empty) + labels.DfdRead,
                Type = "select"
            });
            flows.Add(new DfdFlow(grp.Key, inbound: true));
        }
        if (writes.Count > 0)
        {
            // Write operations are named by their enum value, upper-cased, de-duplicated and
            // sorted. Insert, Update and Insert give "INSERT/UPDATE".
            var ops = string.Join("/", writes.Select(w => w.AccessType.ToString().ToUpperInvariant()).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal));
            graph.Edges.Add(new DiagramEdge
            {
                Source = procId,
                Target = storeId,
                Label = (writes.Any(w => w.IsDynamic) ? "⚡" : string.Empty) + ops,
                Type = "write"
            });
            flows.Add(new DfdFlow(grp.Key, inbound: false));
        }
    }

    private static void AddUnknownDynamic(DiagramGraph graph, PlSqlObject obj, string procId,
        DiagramLabels labels, List<string> unknowns)
    {
        // Only non-literal dynamic SQL counts as unknown, since its target tables cannot be read
        // from the text.
        var dynamic = obj.DynamicSqlAccesses.Where(d => !d.IsLiteral).ToList();
        if (dynamic.Count == 0) return;
        const string id = "s_unknown";
        graph.Nodes.Add(new DiagramNode
        {
            Id = id,
            Label = string.Format(labels.UnknownDynamicSql, dynamic.Count),
            Type = "dynamic-unknown"
        });
        graph.Edges.Add(new DiagramEdge { Source = procId, Target = id, Label = "EXECUTE", Type = "call" });
        // Each unknown entry reads "L" plus the line number, then the SQL fragment, in line order.
        foreach (var d in dynamic.OrderBy(d => d.LineNumber))
            unknowns.Add($"L{d.LineNumber} {d.SqlFragment}");
    }

    /// <summary>
    /// Duplicate flows collapse here. Order is endpoint (ordinal), then outbound before inbound,
    /// because false sorts before true.
    /// </summary>
    private static IReadOnlyList<DfdFlow> Normalize(List<DfdFlow> flows) =>
        flows.Distinct().OrderBy(f => f.Endpoint, StringComparer.Ordinal).ThenBy(f => f.Inbound).ToList();

    /// <summary>
    /// Every character that is not a letter or digit becomes an underscore, so "HR.EMP$" turns into
    /// "HR_EMP_".
    /// </summary>
    private static string Safe(string s) => new(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
}

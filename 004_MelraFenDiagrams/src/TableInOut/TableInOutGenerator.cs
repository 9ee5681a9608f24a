/*
 * Builds the table in/out graph for one PL/SQL object, with the object as the central node. Tables
 * it SELECTs from become input nodes with edges into the object. Tables it inserts, updates,
 * deletes or merges become output nodes with edges out of it. Non-literal dynamic SQL is collapsed
 * into a single extra node. ApplyKeyInfo adds optional key metadata to each table node.
 */
using MelraFen.Core.ObjectParser;
using MelraFen.Core.SqlAnalysis;

namespace MelraFen.Diagrams.TableInOut;

public class TableInOutGenerator
{
    public DiagramGraph Generate(PlSqlObject obj, Dictionary<string, TableKeyInfo>? keyInfos = null)
    {
        var graph = new DiagramGraph
        {
            Title = $"{obj.Name} — TABLE IN/OUT"
        };

        // This counts every dynamic SQL access, literal or not. Only the non-literal ones get the
        // separate node further down.
        var hasDynamic = obj.DynamicSqlAccesses.Count > 0;

        // 중앙 객체 노드 (프로시저/함수)
        var objNode = new DiagramNode
        {
            Id = $"proc_{obj.Name}",
            Label = obj.Name,
            Type = obj.Type.ToString().ToLower(),
            Color = "#4EC9B0"
        };

        if (hasDynamic)
        {
            objNode.Meta["isDynamic"] = "true";
            objNode.Meta["dynamicCount"] = obj.DynamicSqlAccesses.Count.ToString();
        }

        graph.Nodes.Add(objNode);

        // Both loops group by the upper-cased table name, so each table gets one node per
        // direction and one edge, however many times it is accessed.
        var tables = obj.TableAccesses;

        // SELECT 테이블 → 입력 노드
        foreach (var (tableName, inDynamic) in tables
            .Where(t => t.AccessType == TableAccessType.Select)
            .GroupBy(t => t.TableName.ToUpper())
            .Select(g => (g.Key, g.Any(x => x.IsDynamic))))
        {
            // The in and out prefixes differ, so a table that is both read and written appears as
            // two separate nodes.
            var nodeId = $"tbl_in_{tableName}";
            if (graph.Nodes.All(n => n.Id != nodeId))
            {
                var node = new DiagramNode
                {
                    Id = nodeId,
                    Label = tableName,
                    Type = "table-in",
                    Color = inDynamic ? "#CBA6F7" : "#89DCEB"
                };
                ApplyKeyInfo(node, tableName, keyInfos);
                if (inDynamic) node.Meta["isDynamic"] = "true";
                graph.Nodes.Add(node);
            }

            var label = inDynamic ? "SELECT (동적)" : "SELECT";
            graph.Edges.Add(new DiagramEdge
            {
                Source = nodeId,
                Target = objNode.Id,
                Label = label,
                Type = "select"
            });
        }

        // INSERT/UPDATE/DELETE → 출력 노드
        foreach (var group in tables
            .Where(t => t.AccessType is TableAccessType.Insert or TableAccessType.Update
                or TableAccessType.Delete or TableAccessType.Merge)
            .GroupBy(t => t.TableName.ToUpper()))
        {
            var nodeId = $"tbl_out_{group.Key}";
            var anyDynamic = group.Any(x => x.IsDynamic);

            if (graph.Nodes.All(n => n.Id != nodeId))
            {
                var node = new DiagramNode
                {
                    Id = nodeId,
                    Label = group.Key,
                    Type = "table-out",
                    Color = anyDynamic ? "#F9E2AF" : "#FAB387"
                };
                ApplyKeyInfo(node, group.Key, keyInfos);
                if (anyDynamic) node.Meta["isDynamic"] = "true";
                graph.Nodes.Add(node);
            }

            // The operations are listed once each, in the order they first appear. For example,
            // Update, Update, Insert gives "UPDATE/INSERT", and "⚡UPDATE/INSERT" if any of those
            // accesses is dynamic.
            var ops = group.Select(t => t.AccessType.ToString().ToUpper()).Distinct();
            var label = (anyDynamic ? "⚡" : "") + string.Join("/", ops);

            graph.Edges.Add(new DiagramEdge
            {
                Source = objNode.Id,
                Target = nodeId,
                Label = label,
                Type = "write"
            });
        }

        // 변수형 동적 SQL (테이블명 알 수 없는 경우)
        var unknownDynamic = obj.DynamicSqlAccesses.Where(d => !d.IsLiteral).ToList();
        // All variable-based dynamic SQL shares one node per object, and the count goes in its
        // label rather than in separate nodes.
        if (unknownDynamic.Count > 0)
        {
            var dynUnknownId = $"dyn_unknown_{obj.Name}";
            graph.Nodes.Add(new DiagramNode
            {
                Id = dynUnknownId,
                Label = $"동적SQL(변수)\n{unknownDynamic.Count}건",
                Type = "dynamic-unknown",
                Color = "#6C7086"
            });
            graph.Edges.Add(new DiagramEdge
            {
                Source = objNode.Id,
                Target = dynUnknownId,
                Label = "EXECUTE",
                Type = "call"
            });
        }

        return graph;
    }

    private static void ApplyKeyInfo(DiagramNode node, string tableName, Dictionary<string, TableKeyInfo>? keyInfos)
    {
        if (keyInfos == null) return;
        // The lookup uses the upper-cased table name from the grouping. Keys must be in that form
        // unless the dictionary's comparer ignores case.
        if (!keyInfos.TryGetValue(tableName, out var info)) return;

        if (!string.IsNullOrEmpty(info.PkSummary)) node.Meta["keySummary"] = info.PkSummary;
        if (!string.IsNullOrEmpty(info.FkSummary)) node.Meta["fkSummary"] = info.FkSummary;
        // This marks keys that were inferred rather than read as declared, so the renderer can
        // tell them apart.
        if (info.Source == KeySource.Inferred) node.Meta["keyInferred"] = "true";
    }
}

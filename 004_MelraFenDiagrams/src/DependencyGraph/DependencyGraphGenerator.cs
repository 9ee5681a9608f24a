/*
 * Builds a call-dependency graph across a set of parsed objects. The first pass adds one node per
 * upper-cased object name, coloured by type and carrying a source excerpt and line count. The
 * second pass adds one edge per caller and target pair, where the target is the called package, or
 * the procedure when no package is given. Grey external nodes are added for targets not among the
 * parsed objects.
 */
using System.Linq;
using MelraFen.Core.ObjectParser;

namespace MelraFen.Diagrams.DependencyGraph;

/// <summary>
/// PL/SQL 객체 간 의존성 그래프 생성기
/// </summary>
public class DependencyGraphGenerator
{
    /// <summary>
    /// 파싱된 객체 목록으로 의존성 그래프 생성
    /// </summary>
    public DiagramGraph Generate(IEnumerable<PlSqlObject> objects, string? title = null)
    {
        var graph = new DiagramGraph { Title = title ?? "의존성 그래프" };
        var objs = objects.ToList();

        // 노드: 파싱된 객체
        foreach (var obj in objs)
        {
            // The first object with a given upper-cased name wins, so a package and its body
            // produce one node typed by whichever comes first.
            if (graph.Nodes.Any(n => n.Id == obj.Name.ToUpper()))
                continue;
            // A null source is treated as empty, which gives a lineCount of 1.
            var src = obj.SourceCode ?? "";
            // The source excerpt is cut at 12*1024 characters, while lineCount counts newlines
            // over the full source plus one.
            graph.Nodes.Add(new DiagramNode
            {
                Id = obj.Name.ToUpper(),
                Label = obj.Name,
                Type = obj.Type.ToString().ToLower(),
                Color = obj.Type switch
                {
                    PlSqlObjectType.Package => "#4EC9B0",
                    PlSqlObjectType.PackageBody => "#4EC9B0",
                    PlSqlObjectType.Procedure => "#A6E3A1",
                    PlSqlObjectType.Function => "#89DCEB",
                    PlSqlObjectType.Trigger => "#FAB387",
                    _ => "#CDD6F4"
                },
                Meta = new Dictionary<string, object>
                {
                    ["sourceCode"] = src.Length > 12 * 1024
                        ? src[..(12 * 1024)] + "\n-- ... (잘림)"
                        : src,
                    ["lineCount"] = src.Count(c => c == '\n') + 1
                }
            });
        }

        // 엣지: 프로시저 호출 의존성
        foreach (var obj in objs)
        {
            // Calls to PKG.P1 and PKG.P2 both target PKG and collapse into one edge.
            foreach (var call in obj.ProcedureCalls)
            {
                var targetId = string.IsNullOrEmpty(call.PackageName)
                    ? call.ProcedureName.ToUpper()
                    : call.PackageName.ToUpper();

                // 대상 노드 없으면 외부 참조로 추가
                if (!graph.Nodes.Any(n => n.Id == targetId))
                {
                    // The upper-cased id doubles as the label, since no parsed object supplies a
                    // display name.
                    graph.Nodes.Add(new DiagramNode
                    {
                        Id = targetId,
                        Label = targetId,
                        Type = "external",
                        Color = "#6C7086"
                    });
                }

                // Edges are de-duplicated by source and target, so the label keeps the procedure
                // name of the first call seen.
                if (!graph.Edges.Any(e => e.Source == obj.Name.ToUpper() && e.Target == targetId))
                {
                    graph.Edges.Add(new DiagramEdge
                    {
                        Source = obj.Name.ToUpper(),
                        Target = targetId,
                        Label = call.ProcedureName,
                        Type = "call"
                    });
                }
            }
        }

        return graph;
    }
}

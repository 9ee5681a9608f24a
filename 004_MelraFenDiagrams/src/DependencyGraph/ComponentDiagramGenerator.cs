/*
 * Draws a focus diagram for one object: a central "c_self" node, a "package" node for each
 * distinct package it calls, and an "external" node for each other schema that owns a table it
 * accesses. Call edges carry the number of calls, while schema edges have no label.
 */
using System.Linq;
using MelraFen.Core.ObjectParser;

namespace MelraFen.Diagrams.DependencyGraph;

/// <summary>PL/SQL 단일 객체(프로시저/패키지/함수/트리거) 의 컴포넌트 포커스 다이어그램.</summary>
public sealed class ComponentDiagramGenerator
{
    /// <summary>
    /// Null labels fall back to defaults, and a null object returns a title-only graph whose title
    /// starts with " — ".
    /// </summary>
    public DiagramGraph Generate(PlSqlObject obj, DiagramLabels labels)
    {
        labels ??= new DiagramLabels();
        var g = new DiagramGraph { Title = obj?.Name + " — " + labels.KindComponent };
        if (obj == null) return g;

        var self = "c_self";
        g.Nodes.Add(new DiagramNode
        {
            Id = self,
            Label = string.IsNullOrWhiteSpace(obj.Owner) ? obj.Name : obj.Owner + "." + obj.Name,
            Type = obj.Type.ToString().ToLowerInvariant()
        });

        // 호출 대상 객체: PackageName 기준으로 그루핑.
        var calls = obj.ProcedureCalls
            .Where(c => !string.IsNullOrEmpty(c.PackageName))
            .GroupBy(c => c.PackageName.ToUpperInvariant(), StringComparer.Ordinal)
            .Where(g2 => !string.Equals(g2.Key, obj.Name, StringComparison.OrdinalIgnoreCase))
            .OrderBy(g2 => g2.Key, StringComparer.Ordinal)
            .ToList();
        // Calls with no package are dropped and names are grouped in upper case, so "pkg_a" and
        // "PKG_A" merge. Calls to the object's own name are excluded, and three calls to one
        // package give the label "×3".
        foreach (var cg in calls)
        {
            var id   = "c_" + Safe(cg.Key);
            g.Nodes.Add(new DiagramNode { Id = id, Label = cg.Key, Type = "package" });
            g.Edges.Add(new DiagramEdge { Source = self, Target = id, Label = "×" + cg.Count(), Type = "call" });
        }

        // 해당 객체가 직접 사용(테이블)하는 스키마/테이블 — 단순 컴포넌트 관점으로 "스키마 1단계"만.
        var tables = obj.TableAccesses
            .Select(t => t.TableName)
            .Where(t => t.Contains('.')) // 소유자 한정된 테이블만 그릴 수 있음
            .Select(t => t.Split('.')[0].ToUpperInvariant())
            .Where(o => !string.Equals(o, obj.Owner, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(o => o, StringComparer.Ordinal)
            .ToList();
        // Only owner-qualified names count, using the part before the first dot. For example,
        // "HR.EMP" gives "HR" unless HR is the object's own owner.
        foreach (var o in tables)
        {
            var id = "c_sch_" + Safe(o);
            // An id is skipped if it already exists, for example when two schema names map to the
            // same id after Safe.
            if (!g.Nodes.Any(n => n.Id == id))
            {
                g.Nodes.Add(new DiagramNode { Id = id, Label = o, Type = "external" });
                g.Edges.Add(new DiagramEdge { Source = self, Target = id, Type = "write" });
            }
        }
        return g;
    }

    /// <summary>
    /// Unlike Sanitize in the column diagram, this also turns '_' into '_', so only letters and
    /// digits are kept unchanged.
    /// </summary>
    private static string Safe(string s) => new string(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
}

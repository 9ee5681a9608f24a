/*
 * Turns a per-table column I/O model into a star-shaped DiagramGraph centred on one object node.
 * Each kept table becomes a node joined to that object by an IN edge (table to object), an OUT
 * edge (object to table), or both. UnknownOnly and MaxTables decide which tables appear, and TopN
 * and Roles decide which column lines each node label shows. BuildLabel builds each label, using
 * Cell for one column and PkColumns for primary-key tags from the optional columnInfos. Grey
 * helper nodes are then added for columns with no resolved table, the global unknown total, and
 * tables cut by MaxTables.
 */
using System.Collections.Generic;
using System.Linq;
using MelraFen.Core.SqlAnalysis;
using MelraFen.Core.SqlAnalysis.ColumnIo;

namespace MelraFen.Diagrams.ColumnIo;

/// <summary>
/// <see cref="ColumnIoDiagramOptions"/> — 컬럼 I/O IN/OUT 다이어그램 상한·필터 설정.
///
/// <para>대형 패키지에서 테이블 노드는 <see cref="MaxTables"/> 로
/// 전역 제한된다. <see cref="UnknownOnly"/> 가 true 면 unknown 이 있는 테이블만 그린다
/// — 기본은 전체 IN/OUT을 보여 준다.</para>
/// </summary>
public sealed class ColumnIoDiagramOptions
{
    /// <summary>테이블 노드 셀에 표시할 최대 컬럼 수(권장 5~8). 0 = 무제한.</summary>
    public int TopN { get; set; } = 8;

    /// <summary>true면 unknown이 1건 이상인 테이블만 다이어그램에 포함.</summary>
    public bool UnknownOnly { get; set; }

    /// <summary>비어 있지 않으면 지정한 역할이 있는 컬럼만 셀에 표시.</summary>
    public HashSet<ColumnIoRole> Roles { get; } = new();

    /// <summary>전역 테이블 상한(권장 10~15). 0 = 무제한. 초과분은 별도 노트 노드로 표시.</summary>
    public int MaxTables { get; set; } = 12;
}

/// <summary>
/// <see cref="ColumnIoDiagramGenerator"/> — <see cref="ColumnIoTableModel"/>(모델 B') 을
/// <see cref="DiagramGraph"/>(테이블 단위 스타 그래프)로 변환. SVG/PDF/DrawIO는 렌더 전용.
/// </summary>
public sealed class ColumnIoDiagramGenerator
{
    /// <summary>
    /// Shared colour for all three grey helper nodes: the unresolved-table bucket, the unknown
    /// total and the omitted-tables note.
    /// </summary>
    private const string GreyUnknown = "#6C7086";

    public DiagramGraph Generate(
        string objectName,
        ColumnIoTableModel model,
        DiagramLabels labels,
        ColumnIoDiagramOptions? options = null,
        Dictionary<string, List<ColumnInfo>>? columnInfos = null)
    {
        var L = labels ?? new DiagramLabels();
        var opt = options ?? new ColumnIoDiagramOptions();
        // A blank or whitespace name becomes "MAIN", which is used in both the title and the
        // object node id.
        var procName = string.IsNullOrWhiteSpace(objectName) ? "MAIN" : objectName;
        var g = new DiagramGraph { Title = procName + " — " + L.KindColumnIo };
        // A null model gives a graph that has only a title, with no object node.
        if (model == null) return g;

        // 해당 PL/SQL 객체 — 단말 노드(테이블 경계). Red Sky tone: proc=#4EC9B0
        var procNodeId = "proc_" + procName;
        // Every edge added below touches this node, and its id uses the raw name rather than a
        // sanitized one.
        var procNode = new DiagramNode
        {
            Id = procNodeId, Label = procName, Type = "proc", Color = "#4EC9B0"
        };
        g.Nodes.Add(procNode);

        // 노드 범위
        var rows = (IEnumerable<ColumnIoTableRow>)model.Tables;
        // This filter runs before the MaxTables cap, so the cap only counts tables that still have
        // unknowns.
        if (opt.UnknownOnly)
            rows = rows.Where(t => t.Unknowns.Count > 0);
        var list = rows.ToList();

        var omittedByMaxTables = 0;
        // The cap applies only when it is exceeded, so tables under the cap keep model order. Over
        // the cap, tables rank by having any OUT column, then by more unknowns, then by more IN
        // columns, then by name. For example, with 15 tables and MaxTables 12, the top 12 are kept
        // and 3 are counted as omitted.
        if (opt.MaxTables > 0 && list.Count > opt.MaxTables)
        {
            list = list
                .OrderByDescending(t => t.OutCount > 0 ? 1 : 0)
                .ThenByDescending(t => t.Unknowns.Count)
                .ThenByDescending(t => t.InCount)
                .ThenBy(t => t.QualifiedTable, StringComparer.Ordinal)
                .ToList();
            // The omitted count must be taken before Take shortens the list.
            omittedByMaxTables = list.Count - opt.MaxTables;
            list = list.Take(opt.MaxTables).ToList();
            // The kept tables are re-sorted by name, so the drawing order does not show the
            // ranking.
            list.Sort((a, b) => string.CompareOrdinal(a.QualifiedTable, b.QualifiedTable));
        }

        // 스타 구조: 테이블 → 해당 객체(내부) 단일 에지 — "어느 객체에서 사용·갱신" 경계. Red Sky tone.
        foreach (var t in list)
        {
            // A table counts as written if it has OUT columns or is only flagged write-touched;
            // this sets the node type, its colour and whether an OUT edge is drawn.
            var isCreate = t.OutCount > 0 || t.IsWriteTouched;
            var nodeId = "col_" + Sanitize(t.QualifiedTable);
            var cellLabel = BuildLabel(t, L, opt, columnInfos);
            var node = new DiagramNode
            {
                Id = nodeId,
                Label = cellLabel,
                Type = isCreate ? "table-out" : "table-in",
                Color = isCreate ? "#FAB387" : "#89DCEB"
            };
            // Counts are stored as strings, and unknownCount is present only when it is nonzero.
            node.Meta["inCount"] = t.InCount.ToString();
            node.Meta["outCount"] = t.OutCount.ToString();
            if (t.Unknowns.Count > 0)
                node.Meta["unknownCount"] = t.Unknowns.Count.ToString();
            g.Nodes.Add(node);

            // An IN edge is drawn for read columns, a SELECT * unknown, or a read-touched flag. A
            // table with only a star unknown gets the label "?", while a table that is
            // read-touched with no columns gets "0".
            if (t.InCount > 0 || t.HasStarUnknown || t.IsReadTouched)
                g.Edges.Add(new DiagramEdge
                {
                    Source = nodeId,
                    Target = procNode.Id,
                    Label = L.ColColumnIn + " " + (t.HasStarUnknown && t.InCount == 0 ? "?" : t.InCount.ToString()),
                    Type = "select"
                });
            // A write-touched table with zero OUT columns gets "–" instead of a count.
            if (isCreate)
                g.Edges.Add(new DiagramEdge
                {
                    Source = procNode.Id,
                    Target = nodeId,
                    Label = L.ColColumnOut + " " + (t.OutCount > 0 ? t.OutCount.ToString() : "–"),
                    Type = "write"
                });
        }

        // ── 보조선: 테이블 미확정 unknown (UPDATE <alias> 등) ──
        if (model.TableUnknownColumns.Count > 0)
        {
            // Columns whose table could not be resolved are listed one per line, up to TopN. For
            // example, 10 names with TopN 8 show 8 names plus a truncation line for 2.
            var names = model.TableUnknownColumns.Select(c => c.Column).ToList();
            var shown = opt.TopN > 0 ? names.Take(opt.TopN).ToList() : names;
            var label = L.ColIoTableUnknownBucket + "\n" + string.Join("\n", shown);
            if (names.Count > shown.Count)
                label += "\n" + string.Format(L.ColIoTruncated, names.Count - shown.Count);
            g.Nodes.Add(new DiagramNode { Id = "col_table_unknown", Label = label, Type = "column-unknown", Color = GreyUnknown });
            g.Edges.Add(new DiagramEdge
            {
                Source = "col_table_unknown",
                Target = procNode.Id,
                Label = L.ColColumnUnknown,
                Type = "select"
            });
        }

        // ── 보조선: 전역 unknown 합계 ──
        var unknownCount = model.UnknownCount;
        // The global total comes from model.UnknownCount, and its edge points away from the object
        // with type "call".
        if (unknownCount > 0)
        {
            g.Nodes.Add(new DiagramNode
            {
                Id = "col_unknown",
                Label = $"{L.ColColumnUnknown}\n{unknownCount}",
                Type = "unknown",
                Color = GreyUnknown
            });
            g.Edges.Add(new DiagramEdge { Source = procNode.Id, Target = "col_unknown", Label = L.ColColumnUnknown, Type = "call" });
        }

        // This note is added only when MaxTables actually removed tables.
        if (omittedByMaxTables > 0)
        {
            var more = string.Format(L.ColIoTruncated, omittedByMaxTables);
            g.Nodes.Add(new DiagramNode { Id = "col_more_tables", Label = more, Type = "note", Color = GreyUnknown });
            g.Edges.Add(new DiagramEdge { Source = procNode.Id, Target = "col_more_tables", Label = L.ColTable, Type = "call" });
        }

        return g;
    }

    /// <summary>
    /// The label is built in this order: the qualified name, IN lines, a SELECT * line, OUT lines,
    /// a placeholder if nothing was shown, a truncation line, and a non-star unknown count.
    /// </summary>
    private static string BuildLabel(
        ColumnIoTableRow t,
        DiagramLabels L,
        ColumnIoDiagramOptions opt,
        Dictionary<string, List<ColumnInfo>>? columnInfos)
    {
        var lines = new List<string> { t.QualifiedTable };

        IEnumerable<ColumnIoColumnRow> cols = t.Columns;
        // Under a role filter, a column stays if any of its roles is in the set, so a column with
        // no roles is dropped.
        if (opt.Roles.Count > 0)
            cols = cols.Where(c => c.Roles.Any(opt.Roles.Contains));

        // TopN is applied after ranking by SortWeight, so OUT columns take slots first. With TopN
        // 8 and 10 OUT columns, no IN lines are shown.
        var ranked = cols.OrderBy(c => c.SortWeight).ThenBy(c => c.Column, StringComparer.Ordinal).ToList();
        var shownN = opt.TopN > 0 ? Math.Min(opt.TopN, ranked.Count) : ranked.Count;
        var pk = PkColumns(t, columnInfos);

        // Both lists come from the same top slice, yet IN lines are printed before OUT lines.
        var outs = ranked.Take(shownN).Where(c => c.Out).ToList();
        var ins = ranked.Take(shownN).Where(c => !c.Out).ToList();

        foreach (var c in ins)
            lines.Add("IN  " + Cell(c, L, pk));
        if (t.HasStarUnknown)
            lines.Add("IN  " + L.ColIoUnknownSelectStar);
        foreach (var c in outs)
            lines.Add("OUT " + Cell(c, L, pk));

        // The placeholder also appears when the Roles filter removed every column, for example
        // "OUT –" on a table that is only written.
        if (ins.Count == 0 && outs.Count == 0 && !t.HasStarUnknown)
            lines.Add(t.IsWriteTouched ? "OUT –" : "IN  –");

        // The truncation count is based on the columns left after the Roles filter.
        if (ranked.Count > shownN)
            lines.Add(string.Format(L.ColIoTruncated, ranked.Count - shownN));

        // SelectStar unknowns are left out here because they already have their own IN line.
        var unk = t.Unknowns.Count(u => u.Kind != ColumnIoUnknownKind.SelectStar);
        if (unk > 0)
            lines.Add(L.ColColumnUnknown + " " + unk);

        return string.Join("\n", lines);
    }

    /// <summary>컬럼 한 줄 셀: NAME [PK ROLE *] 형태로 짧게.</summary>
    private static string Cell(ColumnIoColumnRow c, DiagramLabels L, HashSet<string> pk)
    {
        // The expression is shown when present, but the PK lookup still uses the column name.
        var name = c.Expression ?? c.Column;
        var tags = new List<string>();
        if (pk.Contains(c.Column)) tags.Add("PK");
        // Only the first role is shown, and the default value is never used because of the Count
        // check.
        var main = c.Roles.FirstOrDefault();
        if (c.Roles.Count > 0) tags.Add(L.RoleName(main));
        if (c.FromDictionary) tags.Add("*");
        return tags.Count == 0 ? name : name + " [" + string.Join(" ", tags) + "]";
    }

    /// <summary>ColumnInfo.IsPk 에서 해당 테이블 PK 컬럼명을 뽑는다(대소문자 무시).</summary>
    private static HashSet<string> PkColumns(
        ColumnIoTableRow t,
        Dictionary<string, List<ColumnInfo>>? columnInfos)
    {
        // The set ignores case, so a PK name matches whatever the case of the column name.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (columnInfos == null) return set;
        // The lookup tries the qualified name first and then the bare table name; key case follows
        // the dictionary's own comparer.
        if (!columnInfos.TryGetValue(t.QualifiedTable, out var infos) &&
            !columnInfos.TryGetValue(t.Table, out infos))
            return set;
        foreach (var ci in infos)
            if (ci.IsPk) set.Add(ci.Name);
        return set;
    }

    /// <summary>
    /// Every character other than a letter, a digit or '_' becomes '_', so "HR.EMP" and "HR_EMP"
    /// give the same node id.
    /// </summary>
    private static string Sanitize(string s) =>
        new string(s.Select(ch => char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_').ToArray());
}

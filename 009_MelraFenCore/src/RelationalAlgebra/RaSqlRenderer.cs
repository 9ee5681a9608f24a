/*
 * Turns a relational-algebra tree into SQL text. Set operations are joined with their keywords,
 * and any other root goes to RenderSelect. RenderSelect walks down one chain of order, distinct,
 * projection, selection and grouping nodes, filling the clauses of a single SELECT. The node that
 * stops the walk becomes the FROM part. RenderFrom renders relations, subqueries, joins and
 * products there and lifts the selections it finds into WHERE; any other node is rendered
 * recursively as an indented inline view. Nodes that cannot be rendered throw
 * InvalidOperationException, which TryRender turns into a false result.
 */
using System.Text;
using MelraFen.Core.RelationalAlgebra;
namespace MelraFen.Core.RelationalAlgebra;

/// <summary>
/// RA 뿌리 → SQL.
/// </summary>
public static class RaSqlRenderer
{
    /// <summary>
    /// Seven spaces, the width of "FROM   ", so join lines start under the first FROM item.
    /// </summary>
    private const string Pad = "       ";

    public static bool TryRender(RaExpr expr, out string sql)
    {
        try
        {
            sql = Render(expr);
            // Any exception, including those thrown for unsupported or misplaced nodes, gives
            // false with an empty string; blank output also counts as failure.
            return !string.IsNullOrWhiteSpace(sql);
        }
        catch (Exception)
        {
            sql = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Only a set operation on the right is wrapped in parentheses, so A UNION (B MINUS C) keeps
    /// its grouping while a left-nested chain prints flat from top to bottom.
    /// </summary>
    public static string Render(RaExpr expr) =>
        expr switch
        {
            RaUnsupported u => throw new InvalidOperationException(u.Reason),
            RaSetOp so => Render(so.Left) + "\n" + SetKeyword(so.Kind) + "\n"
                          + (so.Right is RaSetOp ? "(" + Render(so.Right) + ")" : Render(so.Right)),
            _ => RenderSelect(expr),
        };

    /// <summary>
    /// Any kind other than the three named ones prints as MINUS.
    /// </summary>
    private static string SetKeyword(RaSetOpKind k) =>
        k switch
        {
            RaSetOpKind.Union => "UNION",
            RaSetOpKind.UnionAll => "UNION ALL",
            RaSetOpKind.Intersect => "INTERSECT",
            _ => "MINUS",
        };

    /// <summary>
    /// SELECT 한 개 안에서 아래로 내려가며, FROM 제자리 몬 σ 를 WHERE 로 모아요.
    /// 리스트·ORDER BY·DISTINCT·GROUP BY 도 전용 자리로 돌려보내요.
    /// </summary>
    private static string RenderSelect(RaExpr root)
    {
        IReadOnlyList<string>? cols = null;
        IReadOnlyList<string>? orders = null;
        RaGroup? group = null;
        RaCondition? having = null;
        RaCondition? where = null;
        var distinct = false;
        // Set once a projection, distinct, grouping or selection has been taken; an order node met
        // after that is not absorbed and ends the walk.
        var stop = false;

        RaExpr cur = root;
        var done = false;
        // Each clause slot is filled at most once, from the top down; a node whose slot is taken,
        // or of any other kind, ends the walk and stays in cur. Example:
        // Order(Project(Select(Group(R)))) gives ORDER BY, then the column list, then the Select
        // as HAVING because its child is a group, then GROUP BY, and stops at R.
        while (!done)
        {
            switch (cur)
            {
                case RaOrder o when orders == null && !stop:
                    orders = o.Items;
                    cur = o.Child;
                    break;
                // DISTINCT is taken only above the projection; a distinct met below an already
                // taken projection ends the walk and becomes an inline view.
                case RaDistinct d when cols == null && !distinct:
                    distinct = true;
                    stop = true;
                    cur = d.Child;
                    break;
                case RaProject p when cols == null:
                    cols = p.Columns;
                    stop = true;
                    cur = p.Child;
                    break;
                case RaSelect { Child: RaGroup } havingSelect when having == null && group == null:
                    having = havingSelect.Condition;
                    stop = true;
                    cur = havingSelect.Child;
                    break;
                case RaGroup g when group == null:
                    group = g;
                    stop = true;
                    cur = g.Child;
                    // A σ taken above the group filters grouped rows, so it belongs with HAVING.
                    if (where != null)
                    {
                        // Example: σa over σb over a group sets where to a, then σb becomes
                        // HAVING, and here the two merge into HAVING b AND a with WHERE cleared.
                        var hv = new List<RaCondition>();
                        if (having != null)
                            hv.AddRange(RaConditions.Flatten(having));
                        hv.AddRange(RaConditions.Flatten(where));
                        having = RaConditions.Combine(hv);
                        where = null;
                    }
                    break;
                // A second σ below the first is not merged here; it ends the walk and is lifted by
                // RenderFrom, or wrapped as an inline view when its child cannot stand in FROM.
                case RaSelect sel when where == null:
                    where = sel.Condition;
                    stop = true;
                    cur = sel.Child;
                    break;
                default:
                    done = true;
                    break;
            }
        }

        var combined = new List<RaCondition>();
        // When cur cannot stand in FROM, it is rendered as a separate statement and placed in
        // parentheses without an alias.
        string fromCore = IsFromSource(cur)
            ? RenderFrom(cur, combined, underOuter: false)
            : "(" + Environment.NewLine + Indent(Render(cur)) + Environment.NewLine + ")";

        // Conditions lifted out of FROM are joined with the walk's WHERE condition, which comes
        // first, into one conjunction.
        if (combined.Count > 0)
        {
            var all = new List<RaCondition>();
            if (where != null)
                all.AddRange(RaConditions.Flatten(where));
            foreach (var c in combined)
                all.AddRange(RaConditions.Flatten(c));
            where = RaConditions.Combine(all);
        }

        var sb = new StringBuilder();
        sb.Append("SELECT ");
        if (distinct) sb.Append("DISTINCT ");
        // No projection, or an empty column list, selects *.
        sb.Append(cols != null && cols.Count > 0 ? string.Join(", ", cols) : "*");
        sb.Append(Environment.NewLine).Append("FROM   ").Append(fromCore);
        if (where != null)
            sb.Append(Environment.NewLine).Append("WHERE  ").Append(RenderCond(where));
        // GROUP BY is written only when the group has keys; HAVING is written whenever a condition
        // was collected.
        if (group != null && group.Keys?.Count > 0)
            sb.Append(Environment.NewLine).Append("GROUP BY ").Append(string.Join(", ", group.Keys));
        if (having != null)
            sb.Append(Environment.NewLine).Append("HAVING ").Append(RenderCond(having));
        if (orders != null && orders.Count > 0)
            sb.Append(Environment.NewLine).Append("ORDER BY ").Append(string.Join(", ", orders));

        return sb.ToString();
    }

    /// <summary>
    /// RaSelect counts as a source when its child does, because RenderFrom lifts its condition into WHERE.
    /// </summary>
    private static bool IsFromSource(RaExpr e) =>
        e is RaRelation or RaSubquery or RaJoin or RaProduct || e is RaSelect s && IsFromSource(s.Child);

    /// <summary>
    /// underOuter becomes true below either side of an outer join and stays true further down. A
    /// selection there throws, because moving it into WHERE would apply it after the outer join's
    /// null-padded rows exist, which gives a different result. Elsewhere each selection's condition
    /// is appended to lifted in the order met.
    /// </summary>
    private static string RenderFrom(RaExpr e, List<RaCondition> lifted, bool underOuter)
    {
        return e switch
        {
            RaRelation r => r.Alias == null ? r.Name : r.Name + " " + r.Alias,
            RaSubquery sq => "(" + Environment.NewLine + Indent(Render(sq.Inner)) + Environment.NewLine + ")"
                             + (sq.Alias == null ? "" : " " + sq.Alias),
            RaSelect sel when !underOuter => LiftAndRender(sel, lifted, underOuter),
            RaSelect => throw new InvalidOperationException("바깥조인 아래의 σ 는 SQL 로 못 올려요"),
            RaProduct p => RenderFrom(p.Left, lifted, underOuter) + Environment.NewLine
                           + Pad + "CROSS JOIN " + Nested(p.Right, lifted, underOuter),
            RaJoin j => RenderFrom(j.Left, lifted, underOuter || j.IsOuter) + Environment.NewLine
                        + Pad + JoinKeyword(j.Kind) + " " + Nested(j.Right, lifted, underOuter || j.IsOuter)
                        + JoinSuffix(j),
            _ => throw new InvalidOperationException("FROM 에 놓을 수 없는 노드예요"),
        };
    }

    private static string LiftAndRender(RaSelect sel, List<RaCondition> lifted, bool underOuter)
    {
        lifted.Add(sel.Condition);
        return RenderFrom(sel.Child, lifted, underOuter);
    }

    /// <summary>
    /// A join or product on the right is wrapped in parentheses, so A JOIN (B JOIN C) keeps its
    /// grouping; the left side prints flat.
    /// </summary>
    private static string Nested(RaExpr e, List<RaCondition> lifted, bool underOuter) =>
        e is RaJoin or RaProduct ? "(" + RenderFrom(e, lifted, underOuter) + ")"
                                  : RenderFrom(e, lifted, underOuter);

    private static string JoinSuffix(RaJoin j)
    {
        // An ON condition wins over USING columns; with neither, nothing follows the joined
        // source.
        if (j.Condition != null) return " ON " + RenderCond(j.Condition);
        if (j.UsingColumns is { Count: > 0 })
            return " USING (" + string.Join(", ", j.UsingColumns) + ")";
        return string.Empty;
    }

    private static string JoinKeyword(RaJoinKind k) =>
        k switch
        {
            RaJoinKind.Inner => "INNER JOIN",
            RaJoinKind.LeftOuter => "LEFT OUTER JOIN",
            RaJoinKind.RightOuter => "RIGHT OUTER JOIN",
            RaJoinKind.FullOuter => "FULL OUTER JOIN",
            RaJoinKind.Cross => "CROSS JOIN",
            RaJoinKind.Natural => "NATURAL JOIN",
            _ => "INNER JOIN",
        };

    /// <summary>
    /// An OR inside AND, and an AND inside OR, is parenthesized; for example And[a, Or[b, c]]
    /// prints a AND (b OR c). Atoms are emitted as their text.
    /// </summary>
    public static string RenderCond(RaCondition c) =>
        c switch
        {
            RaAtom a => a.Text,
            RaAnd a => string.Join(" AND ", a.Items.Select(i => i is RaOr ? "(" + RenderCond(i) + ")" : RenderCond(i))),
            RaOr o => string.Join(" OR ", o.Items.Select(i => i is RaAnd ? "(" + RenderCond(i) + ")" : RenderCond(i))),
            RaNot n => "NOT (" + RenderCond(n.Inner) + ")",
            _ => throw new InvalidOperationException("모르는 조건 노드예요"),
        };

    /// <summary>
    /// Splits on '\n' and trims a trailing '\r', so text joined with either "\n" (set operations)
    /// or Environment.NewLine is indented by two spaces per line.
    /// </summary>
    private static string Indent(string text) =>
        string.Join(Environment.NewLine, text.Split('\n').Select(l => "  " + l.TrimEnd('\r')));
}

/*
 * Turns a relational-algebra expression tree into a one-line string of operator symbols, and can
 * reflow that string into indented lines. Render calls RenderExpr, which branches on the node type
 * and hands joins, group subscripts and set operators to helpers. Conditions go through
 * RenderCond, which calls RenderCondNested for nested terms. Prettify works only on the finished
 * text, so it relies on the subscript-then-parenthesis shape that RenderExpr emits.
 */
using System.Text;

namespace MelraFen.Core.RelationalAlgebra;

/// <summary>
/// Renderuje węzeł RA do zapisu klasycznego jednoznacznego.
/// Symbole operatorów + domknięcie nawiasami, by uniknąć dwuznaczności gramatycznej.
/// </summary>
public static class RaNotationRenderer
{
    public const string Sigma = "σ";
    public const string Pi = "π";
    public const string Bowtie = "⨝";
    public const string LeftOut = "⟕";
    public const string RightOut = "⟖";
    public const string FullOut = "⟗";
    public const string CartProd = "×";
    public const string UnionSym = "∪";
    public const string InterSym = "∩";
    public const string DiffSym = "−";
    public const string GammaSym = "γ";
    public const string DeltaSym = "δ";
    public const string TauSym = "τ";
    public const string RhoSym = "ρ";
    public const string AndSym = "∧";
    public const string OrSym = "∨";
    public const string NotSym = "¬";

    public static string Render(RaExpr expr, bool pretty = false)
    {
        var raw = RenderExpr(expr);
        return pretty ? Prettify(raw) : raw;
    }

    private static string RenderExpr(RaExpr e) => e switch
    {
        RaRelation r => r.Alias is null ? r.Name : $"{r.Name}({r.Alias})",
        RaSubquery s => s.Alias is null ? $"({RenderExpr(s.Inner)})" : $"{RhoSym}_{{{s.Alias}}}({RenderExpr(s.Inner)})",
        RaSelect s => $"{Sigma}_{{{RenderCond(s.Condition)}}}({RenderExpr(s.Child)})",
        RaProject p => $"{Pi}_{{{string.Join(", ", p.Columns)}}}({RenderExpr(p.Child)})",
        RaGroup g => $"{GammaSym}_{{{RenderGroupSub(g)}}}({RenderExpr(g.Child)})",
        RaDistinct d => $"{DeltaSym}({RenderExpr(d.Child)})",
        RaOrder o => $"{TauSym}_{{{string.Join(", ", o.Items)}}}({RenderExpr(o.Child)})",
        RaProduct pr => $"({RenderExpr(pr.Left)} {CartProd} {RenderExpr(pr.Right)})",
        RaJoin j => RenderJoin(j),
        RaSetOp o => $"({RenderExpr(o.Left)} {SetSym(o.Kind)} {RenderExpr(o.Right)})",
        RaUnsupported u => $"⚠ {u.Reason}",
        _ => "?",
    };

    private static string RenderGroupSub(RaGroup g)
    {
        var keys = string.Join(", ", g.Keys);
        // A semicolon separates grouping keys from aggregates, e.g. "a, b; count(*)"; with no
        // aggregates only "a, b" is written.
        return g.Aggregates.Count > 0 ? $"{keys}; {string.Join(", ", g.Aggregates)}" : keys;
    }

    private static string RenderJoin(RaJoin j)
    {
        var sym = j.Kind switch
        {
            RaJoinKind.LeftOuter => LeftOut,
            RaJoinKind.RightOuter => RightOut,
            RaJoinKind.FullOuter => FullOut,
            RaJoinKind.Cross => CartProd,
            _ => Bowtie,
        };
        // A join condition wins over USING columns; with neither, the symbol has no subscript,
        // e.g. "(R ⨝ S)".
        var cond = "";
        if (j.Condition is not null)
            cond = "_{" + RenderCond(j.Condition) + "}";
        else if (j.UsingColumns is { Count: > 0 })
            cond = "_{" + string.Join(", ", j.UsingColumns) + "}";
        return $"({RenderExpr(j.Left)} {sym}{cond} {RenderExpr(j.Right)})";
    }

    private static string SetSym(RaSetOpKind k) => k switch
    {
        RaSetOpKind.Union => UnionSym,
        RaSetOpKind.UnionAll => "∪ₐₗₗ",
        RaSetOpKind.Intersect => InterSym,
        _ => DiffSym,
    };

    public static string RenderCond(RaCondition c) => c switch
    {
        RaAtom a => a.Text,
        RaAnd a => string.Join(" " + AndSym + " ", a.Items.Select(RenderCondNested)),
        RaOr o => string.Join(" " + OrSym + " ", o.Items.Select(RenderCondNested)),
        RaNot n => $"{NotSym}({RenderCond(n.Inner)})",
        _ => "?"
    };

    /// <summary>
    /// And/Or terms nested inside another And/Or get parentheses, so And[a, Or[b, c]] renders as "a
    /// ∧ (b ∨ c)" and precedence stays visible; atoms and negations stay bare.
    /// </summary>
    private static string RenderCondNested(RaCondition c) => c is RaOr or RaAnd ? $"({RenderCond(c)})" : RenderCond(c);

    public static string Prettify(string expr, int threshold = 60)
    {
        // Short expressions, under 60 characters by default, are returned unchanged.
        if (expr.Length < threshold) return expr;

        var sb = new StringBuilder();
        var depthProj = new Stack<bool>();  // na stosie trzymamy czy +głębokość
        int d = 0;
        for (int i = 0; i < expr.Length; i++)
        {
            var c = expr[i];
            if (c == '(')
            {
                // A '(' opens an indented block only when it directly follows a subscript's
                // closing '}', or δ or γ. Other parentheses stay inline, such as those of
                // products, joins, set operations and relation aliases.
                bool isOp = (i > 0 && (expr[i - 1] == '}' || "δγ".Contains(expr[i - 1])));
                // Each '(' pushes whether it indented, so the matching ')' knows whether to step
                // back out.
                depthProj.Push(isOp);
                sb.Append('(');
                if (isOp) { d++; sb.Append('\n').Append(new string(' ', d * 2)); }
            }
            else if (c == ')')
            {
                // The count check and the floor at zero keep the indent from going negative when
                // parentheses are unbalanced, e.g. inside atom text.
                if (depthProj.Count > 0 && depthProj.Pop())
                {
                    d = Math.Max(0, d - 1);
                    sb.Append('\n').Append(new string(' ', d * 2));
                }
                sb.Append(')');
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }
}

public sealed record RaNote(string ResourceKey, string Text);

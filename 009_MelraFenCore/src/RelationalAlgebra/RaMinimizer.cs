/*
 * Rewrites a relational-algebra tree into an equivalent, smaller or more uniform one, applying
 * only the rules listed in Catalog, and reports which of them fired. Minimize repeats a bottom-up
 * Rewrite pass that rebuilds every node after rewriting its children and sends σ, π, δ, join and
 * product nodes to their own rewrites. At Moderate or Strong, each pass then also prunes unused
 * inline-view columns. Every rule writes its id into one shared log through Mark, and Minimize
 * turns that log into RaRuleInfo entries at the end. Strength gates the rules: B1 and B3 need
 * Moderate or a stronger level, B2 runs at Moderate or Strong, and C1 and C2 run only at Strong.
 */
namespace MelraFen.Core.RelationalAlgebra;

/// <summary>
/// 식을 같은 결과를 내는 더 단순한 꼴로 바꿔요. 카탈로그에 열거된
/// 법칙만 적용하고, 모르는 식은 건드리지 않아요 — 틀린 단순화는 보여 주지 않는 편이
/// 낫기 때문이에요. 적용된 법칙의 ID 를 이름·근거·출전까지 채워 돌려줘요.
/// </summary>
public static class RaMinimizer
{
    /// <summary>구현돼 있는 법칙 전체예요.</summary>
    public static IReadOnlyCollection<RaRuleInfo> AllRules => Catalog.Values;

    /// <summary>
    /// 법칙 ID → 이름·근거·출전이에요.
    /// </summary>
    private static readonly Dictionary<string, RaRuleInfo> Catalog =
        new(StringComparer.Ordinal)
        {
            ["N1"] = new("N1", "Ra_Rule_N1", "σ 병합(AND 평탄화)", "Ra_Why_N1",
                "겹쳐 있던 선택을 한 번에 걸러 중간 결과를 두 번 만들지 않아요",
                "Jarke & Koch, \"Query Optimization in Database Systems\", " +
                "ACM Computing Surveys 16(2):111–152, 1984"),
            ["N2"] = new("N2", "Ra_Rule_N2", "중복 조건 제거", "Ra_Why_N2",
                "같은 술어를 두 번 재지 않아요 — 재도 걸러지는 행은 똑같아요",
                "Jarke & Koch, \"Query Optimization in Database Systems\", " +
                "ACM Computing Surveys 16(2):111–152, 1984"),
            ["N3"] = new("N3", "Ra_Rule_N3", "항상 참인 조건 제거", "Ra_Why_N3",
                "1=1 처럼 아무도 못 거르는 조건을 빼요 — 행 수가 그대로예요",
                "Jarke & Koch, \"Query Optimization in Database Systems\", " +
                "ACM Computing Surveys 16(2):111–152, 1984"),
            ["N4"] = new("N4", "Ra_Rule_N4", "겹친 δ 제거", "Ra_Why_N4",
                "중복 제거를 두 번 해도 결과가 같아요 — 정렬·해시를 한 번만 해요",
                "Aho, Sagiv & Ullman, \"Equivalences Among Relational Expressions\", " +
                "SIAM J. Comput. 8(2):218–246, 1979"),
            ["N5"] = new("N5", "Ra_Rule_N5", "항등 π 제거", "Ra_Why_N5",
                "있던 열을 그대로 내보내는 투영이라 없애도 결과가 같아요",
                "Aho, Sagiv & Ullman, \"Equivalences Among Relational Expressions\", " +
                "SIAM J. Comput. 8(2):218–246, 1979"),
            ["N6"] = new("N6", "Ra_Rule_N6", "교차곱 → 조인", "Ra_Why_N6",
                "모든 짝을 만든 뒤 거르는 대신 조건에 맞는 짝만 이어요 — "
                + "튜닝에서 가장 큰 차이예요",
                "Smith & Chang, \"Optimizing the Performance of a Relational " +
                "Algebra Database Interface\", CACM 18(10):568–579, 1975"),
            ["A2"] = new("A2", "Ra_Rule_A2", "중복 π 정리", "Ra_Why_A2",
                "투영이 겹쳐 있으면 바깥 것만 있으면 돼요 — 열을 두 번 추리지 않아요",
                "Aho, Sagiv & Ullman, \"Equivalences Among Relational Expressions\", " +
                "SIAM J. Comput. 8(2):218–246, 1979"),
            ["A3"] = new("A3", "Ra_Rule_A3", "불필요한 δ 제거", "Ra_Why_A3",
                "GROUP BY 로 이미 한 줄씩이라 DISTINCT 가 하는 일이 없어요",
                "Jarke & Koch, \"Query Optimization in Database Systems\", " +
                "ACM Computing Surveys 16(2):111–152, 1984"),
            ["B1"] = new("B1", "Ra_Rule_B1", "조건 내리기(셀렉션 푸시다운)", "Ra_Why_B1",
                "조인하기 전에 걸러서 이어붙일 행 자체를 줄여요",
                "Smith & Chang, \"Optimizing the Performance of a Relational " +
                "Algebra Database Interface\", CACM 18(10):568–579, 1975"),
            ["B2"] = new("B2", "Ra_Rule_B2", "인라인 뷰 컬럼 가지치기", "Ra_Why_B2",
                "바깥에서 안 쓰는 열은 안 읽어요 — 커버링 인덱스만으로 끝날 수도 있어요",
                "Levy, Mumick & Sagiv, \"Query Optimization by Predicate Move-Around\", " +
                "VLDB 1994, pp. 96–107"),
            ["B3"] = new("B3", "Ra_Rule_B3", "조인 순서 표준화", "Ra_Why_B3",
                "이너조인은 좌우를 바꿔도 결과가 같아요 — " +
                "늘 같은 모양으로 세워 견주기 쉽게 해요",
                "Selinger, Astrahan, Chamberlin, Lorie & Price, \"Access Path " +
                "Selection in a Relational Database Management System\", " +
                "SIGMOD 1979, pp. 23–34"),
            ["C1"] = new("C1", "Ra_Rule_C1", "겹치는 등식 정리", "Ra_Why_C1",
                "a=b 와 b=c 가 참이면 a=c 도 반드시 참이라 한 번 덜 재도 돼요",
                "Chandra & Merlin, \"Optimal Implementation of Conjunctive Queries " +
                "in Relational Data Bases\", STOC 1977, pp. 77–90"),
            ["C2"] = new("C2", "Ra_Rule_C2", "조인 묶음 재배치", "Ra_Why_C2",
                "이너조인의 결합·교환 법칙으로 묶음을 다시 세워 "
                + "표기를 한 가지로 맞춰요",
                "Selinger, Astrahan, Chamberlin, Lorie & Price, \"Access Path " +
                "Selection in a Relational Database Management System\", " +
                "SIGMOD 1979, pp. 23–34"),
        };

    /// <summary>
    /// Each pass starts from the previous pass's result, so rules can feed each other across
    /// passes; for example, N6 builds a join in one pass and B3 or C2 can reorder that join in the
    /// next.
    /// </summary>
    public static RaMinimizeOutcome Minimize(
        RaExpr expr, RaStrength strength = RaStrength.Conservative)
    {
        // Rule ids collect here in the order they are first marked; Mark keeps each id only once.
        var log = new List<string>();
        var current = expr;

        try
        {
            // Eight passes bound the work even if the rendering keeps changing; in that case the
            // loop ends with the eighth result instead of a settled one.
            for (var pass = 0; pass < 8; pass++)
            {
                var next = Rewrite(current, strength, log);
                // B2 runs after Rewrite within the same pass, so it sees that pass's output.
                if (strength is RaStrength.Moderate or RaStrength.Strong)
                    next = PruneSubqueryProjections(next, log);
                // Passes are compared by their rendered notation, not by reference, because
                // Rewrite builds new nodes for most operators even when no rule fires.
                if (RaNotationRenderer.Render(next) == RaNotationRenderer.Render(current))
                {
                    current = next;
                    break;
                }

                current = next;
            }
        }
        catch (Exception)
        {
            // An exception discards every pass, including the log, so the caller gets the input
            // tree and no rules.
            return new(expr, Array.Empty<RaRuleInfo>()); // 이해 못 한 식은 그대로 둬요.
        }

        // Ids missing from Catalog are dropped and the rest are sorted ordinally, so a log of N6,
        // B1, N1 becomes B1, N1, N6.
        var rules = log.Distinct(StringComparer.Ordinal)
            .Where(Catalog.ContainsKey).OrderBy(id => id, StringComparer.Ordinal)
            .Select(id => Catalog[id]).ToList();
        return new(current, rules);
    }

    // ─────────────────────────────────────────────────────────────────────
    //  재작성 통로 — 아래에서 위로
    // ─────────────────────────────────────────────────────────────────────

    private static RaExpr Rewrite(RaExpr e, RaStrength s, List<string> log) => e switch
    {
        RaSelect sel => RewriteSelect(new RaSelect(sel.Condition, Rewrite(sel.Child, s, log)), s, log),
        RaProject p => RewriteProject(new RaProject(p.Columns, Rewrite(p.Child, s, log)), log),
        RaDistinct d => RewriteDistinct(new RaDistinct(Rewrite(d.Child, s, log)), log),
        RaGroup g => new RaGroup(g.Keys, g.Aggregates, Rewrite(g.Child, s, log)),
        RaOrder o => new RaOrder(o.Items, Rewrite(o.Child, s, log)),
        RaSubquery sq => new RaSubquery(Rewrite(sq.Inner, s, log), sq.Alias),
        RaSetOp so => new RaSetOp(so.Kind, Rewrite(so.Left, s, log), Rewrite(so.Right, s, log)),
        RaProduct p => RewriteProduct(new RaProduct(Rewrite(p.Left, s, log), Rewrite(p.Right, s, log)), s, log),
        RaJoin j => RewriteJoin(j.With(Rewrite(j.Left, s, log), Rewrite(j.Right, s, log), j.Condition), s, log),
        _ => e,
    };

    // ── σ: 병합·정리와, 조건을 아래로 내리는 정규화 ───────────────────────
    private static RaExpr RewriteSelect(RaSelect sel, RaStrength s, List<string> log)
    {
        var child = sel.Child;
        // Flatten splits only nested ANDs; an OR or a NOT stays a single item, so duplicates and
        // always-true atoms inside it are left alone.
        var conj = RaConditions.Flatten(sel.Condition);

        // N1 — 겹친 σ 를 하나로.
        while (child is RaSelect inner)
        {
            // Inner σ items are appended after the outer ones, so N2 below keeps the outer copy of
            // any repeated condition.
            conj.AddRange(RaConditions.Flatten(inner.Condition));
            child = inner.Child;
            Mark(log, "N1");
        }

        // N3 — TRUE 인 덩어리 제거. 남는 조건이 없으면 σ 자체가 사라져요.
        var before = conj.Count;
        // Only atoms flagged IsAlwaysTrue are removed; [1=1, a=b] leaves one item, while [1=1]
        // leaves none and the σ disappears at the end.
        conj = conj.Where(c => c is not RaAtom { IsAlwaysTrue: true }).ToList();
        if (conj.Count != before)
            Mark(log, "N3");

        // N2 — 중복 제거.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var unique = new List<RaCondition>();
        // The first occurrence wins by CanonicalKey, so [a=b, c>1, a=b] becomes [a=b, c>1]; two
        // spellings with different keys both stay.
        foreach (var c in conj)
            if (seen.Add(c.CanonicalKey))
                unique.Add(c);
        if (unique.Count != conj.Count)
            Mark(log, "N2");
        conj = unique;

        // C1(공격적만) — 이미 등식으로 이어진 이름끼리의 등식은 빼요.
        if (s == RaStrength.Strong)
            conj = DropImpliedEqualities(conj, log);

        // N6 — 교차곱 위의 조건으로 조인.
        var opaque = conj.Any(c => c.IsOpaque);
        // A single opaque item blocks both N6 and B1 for the whole σ, so no condition is moved
        // while any of them is opaque.
        if (!opaque && child is RaProduct)
        {
            // A null result means nothing was joined and conj stays as it was; otherwise rest
            // holds the items that did not become join conditions.
            var joined = BuildJoinsFromProduct(child, conj, out var rest);
            if (joined is not null)
            {
                Mark(log, "N6");
                child = joined;
                conj = rest;
            }
        }

        // B1 — 이너조인 안쪽으로 내리기. 한쪽 피연산자만 참조하는 조건은
        // 그쪽으로 내려 조인 전에 걸러요.
        if (!opaque && s >= RaStrength.Moderate
            && child is RaJoin { IsOuter: false, Kind: not RaJoinKind.Natural } j
            && RefNames(j.Left) is { Count: > 0 } lset
            && RefNames(j.Right) is { Count: > 0 } rset)
        {
            // Each item goes to at most one side; an item with no refs, or with refs on both
            // sides, stays above the join.
            var fixLeft = new List<RaCondition>();
            var fixRight = new List<RaCondition>();
            var keep = new List<RaCondition>();
            foreach (var c in conj)
            {
                // The left side is checked first, so a name present in both sets sends the item
                // left.
                if (c.Refs.Count > 0 && c.Refs.All(lset.Contains)) fixLeft.Add(c);
                else if (c.Refs.Count > 0 && c.Refs.All(rset.Contains)) fixRight.Add(c);
                else keep.Add(c);
            }

            if (fixLeft.Count > 0 || fixRight.Count > 0)
            {
                Mark(log, "B1");
                // Combine of a non-empty list is never null, which the ! relies on; several items
                // become one RaAnd.
                var l = fixLeft.Count > 0 ? new RaSelect(RaConditions.Combine(fixLeft)!, j.Left) : j.Left;
                var r = fixRight.Count > 0 ? new RaSelect(RaConditions.Combine(fixRight)!, j.Right) : j.Right;
                // With keeps Kind, UsingColumns and the ON condition; outer and natural joins are
                // already excluded by the pattern above.
                child = j.With(l, r, j.Condition);
                conj = keep;
            }
        }

        var cond = RaConditions.Combine(conj);
        // If every item was removed or moved down, the σ node is dropped and its child is
        // returned.
        return cond is null ? child : new RaSelect(cond, child);
    }

    /// <summary>
    /// `x = y` 꼴의 등식 가운데, 앞선 등식들로 이미 같다고 이어진 두 이름 사이의 것을 빼요 —
    /// 추이로 함의되는 등식이라 다시 잴 필요가 없어요.
    /// </summary>
    private static List<RaCondition> DropImpliedEqualities(
        List<RaCondition> conj, List<string> log)
    {
        // This is a minimal union-find keyed by upper-cased names and compared case-insensitively;
        // entries are only added, and paths are never shortened.
        var parent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string Find(string x)
        {
            // A name with no entry, or one pointing to itself, is its own root.
            while (parent.TryGetValue(x, out var p) && !p.Equals(x, StringComparison.OrdinalIgnoreCase))
                x = p;
            return x;
        }

        var kept = new List<RaCondition>();
        var dropped = false;

        foreach (var c in conj)
        {
            // Opaque atoms, compound conditions and anything that is not a single column = column
            // equality are kept and join no group.
            if (c is not RaAtom { IsOpaque: false } a || !TrySimpleEquality(a, out var l, out var r))
            {
                kept.Add(c);
                continue;
            }

            var lr = Find(l);
            var rr = Find(r);
            // Trace for [a=b, b=c, a=c]: A is linked to B, then B to C; for a=c, Find(A) walks
            // A→B→C and Find(C) is C, so the third item is dropped. Which equality goes depends on
            // order: it is the one that closes the cycle last.
            if (lr.Equals(rr, StringComparison.OrdinalIgnoreCase))
            {
                dropped = true;
                continue;
            }

            // Linking root to root keeps every name of a group reachable from one common root.
            parent[lr] = rr;
            kept.Add(c);
        }

        if (dropped)
            Mark(log, "C1");
        return kept;
    }

    /// <summary>`이름 = 이름` 한 덩어리인지 — 양변에 `별칭.이름` 처럼 점이 들어 있어도 돼요.</summary>
    private static bool TrySimpleEquality(RaAtom atom, out string left, out string right)
    {
        left = right = "";
        var t = RaTokenizer.Tokenize(atom.Text);
        // Exactly one = token is required; a second one rejects the atom.
        var eq = -1;
        for (var i = 0; i < t.Count; i++)
        {
            if (!t[i].IsSymbol("=")) continue;
            if (eq >= 0) return false;
            eq = i;
        }

        // eq <= 0 covers both a missing = and an = as the first token, and an = as the last token
        // leaves no right side; T.X = U.Y yields T.X and U.Y.
        if (eq <= 0 || eq == t.Count - 1) return false;
        return TryReadColumnName(t, 0, eq, out left) && TryReadColumnName(t, eq + 1, t.Count, out right);
    }

    /// <summary>토큰 [from, to) 이 이름 또는 `별칭.이름` 하나인지, 자리 이름으로 돌려줘요.</summary>
    internal static bool TryReadColumnName(List<RaToken> t, int from, int to, out string name)
    {
        name = "";
        var len = to - from;
        // Only one token (a name) or three tokens (name . name) qualify; anything longer, such as
        // T.X + 1, is rejected.
        if (len == 1 && t[from] is { Kind: RaTokenKind.Word or RaTokenKind.QuotedName } one)
        {
            // Upper-casing makes a.x and A.X the same name for the union-find.
            name = one.Text.ToUpperInvariant();
            return true;
        }

        if (len == 3 && t[from + 1].IsSymbol(".")
            && t[from] is { Kind: RaTokenKind.Word or RaTokenKind.QuotedName } rel
            && t[from + 2] is { Kind: RaTokenKind.Word or RaTokenKind.QuotedName } att)
        {
            name = (rel.Text + "." + att.Text).ToUpperInvariant();
            return true;
        }

        return false;
    }

    /// <summary>교차곱을 왼쪽부터 이어가며, 새 피연산자와 앞쪽을 잇는 조건이 있으면 조인으로 맺어요.</summary>
    private static RaExpr? BuildJoinsFromProduct(
        RaExpr product, List<RaCondition> conj, out List<RaCondition> leftover)
    {
        // leftover is set before any early return, so callers get conj untouched whenever null
        // comes back.
        leftover = conj;
        var operands = new List<RaExpr>();
        FlattenProducts(product, operands);
        if (operands.Count < 2)
            return null;

        var opRefs = operands.Select(RefNames).ToList();
        // An operand with no usable name, such as a subquery without an alias, stops the whole
        // rewrite, because no condition could be placed on it.
        if (opRefs.Any(r => r.Count == 0))
            return null; // 참조 이름을 모르는 피연산자가 있으면 식을 세우지 않아요

        // Work is done on a copy so conj stays unchanged; only the successful path hands the
        // reduced list back through leftover.
        var todo = new List<RaCondition>(conj);
        RaExpr acc = operands[0];
        var available = new HashSet<string>(opRefs[0], StringComparer.OrdinalIgnoreCase);
        var joined = false;

        for (var i = 1; i < operands.Count; i++)
        {
            var before = new HashSet<string>(available, StringComparer.OrdinalIgnoreCase);
            available.UnionWith(opRefs[i]);

            // At step i, a condition is used only if all its refs are now available and it touches
            // both the new operand and something earlier. Example with A, B, C and [A.x=B.x,
            // B.y=C.y, C.z>1]: step 1 joins A and B on A.x=B.x, and step 2 joins C on B.y=C.y.
            // C.z>1 touches only C, so it is left over for the σ, where B1 may push it down in the
            // same call.
            var bits = todo.Where(c =>
                c.Refs.Count > 0 && c.Refs.All(available.Contains)
                && c.Refs.Any(opRefs[i].Contains) && c.Refs.Any(before.Contains)).ToList();

            if (bits.Count > 0)
            {
                acc = new RaJoin(RaJoinKind.Inner, acc, operands[i],
                    RaConditions.Combine(bits)!, null);
                joined = true;
                foreach (var b in bits)
                    todo.Remove(b);
            }
            else
            {
                // Without a connecting condition this step stays a product, so mixed results such
                // as (A⋈B)×C are possible.
                acc = new RaProduct(acc, operands[i]);
            }
        }

        // If no step produced a join, null tells RewriteSelect to leave the σ and the product as
        // they were.
        if (!joined)
            return null;
        leftover = todo;
        return acc;
    }

    private static void FlattenProducts(RaExpr e, List<RaExpr> into)
    {
        // Left is visited before right, so the operands keep their written order.
        if (e is RaProduct p)
        {
            FlattenProducts(p.Left, into);
            FlattenProducts(p.Right, into);
        }
        else into.Add(e);
    }

    // ── π: 정리·제거 ────────────────────────────────────────────────────
    private static RaExpr RewriteProject(RaProject p, List<string> log)
    {
        // Π* keeps all columns, so it is replaced by its child.
        if (p.IsStar)
        {
            Mark(log, "N5"); // Π*(R)=R
            return p.Child;
        }

        // Outer columns are matched against the inner ones by canonical token key, so
        // Π[a](Π[a,b](R)) becomes Π[a](R); only the outer list is kept.
        if (p.Child is RaProject inner && (inner.IsStar || IsSubsetOf(p.Columns, inner.Columns)))
        {
            Mark(log, "A2");
            return new RaProject(p.Columns, inner.Child);
        }

        return p;
    }

    private static RaExpr RewriteDistinct(RaDistinct d, List<string> log)
    {
        // Because children are rewritten first, δ(δ(δ(R))) also collapses in one pass, since the
        // inner pair has already shrunk before this check.
        if (d.Child is RaDistinct)
        {
            Mark(log, "N4"); // δ(δ(R))=δ(R)
            return d.Child;
        }

        // δ(ΠA(GA(R))) = ΠA(GA(R)) — 집계는 이미 그룹당 한 줄이에요.
        if (d.Child is RaProject { IsStar: false } p && p.Child is RaGroup g
            && SameSet(p.Columns, g.Keys))
        {
            // The projection's columns must equal the group keys as a set, ignoring order and
            // duplicates; the projection is then returned without the δ.
            Mark(log, "A3");
            return p;
        }

        return d;
    }

    private static RaExpr RewriteJoin(RaJoin j, RaStrength s, List<string> log)
    {
        // C2(공격적만) — 이너조인만으로 되어 있으면 식을 세우는 방식을 한 가지로.
        if (s == RaStrength.Strong
            && Canonicalize(j, log) is { } canon)
        {
            // At Strong, a successful C2 result is returned as is; when Canonicalize declines, B3
            // is still tried.
            return canon;
        }

        // B3(보통) — 이너조인 양쪽이 릴레이션이면 이름순으로 세워요. 교환 법칙으로
        // 결과가 같으니 순서만 바뀌고, 견줄 때는 결과식 하나로 맞추게 돼요.
        if (s >= RaStrength.Moderate
            && j.Kind is RaJoinKind.Inner or RaJoinKind.Cross
            && j.Left is RaRelation l
            && j.Right is RaRelation r
            && string.CompareOrdinal(Display(r), Display(l)) < 0)
        {
            // Display upper-cases name|alias, so Join(EMP, DEPT) compares DEPT| with EMP| and
            // swaps to Join(DEPT, EMP) with the same condition; the order is then ascending, so
            // the next pass leaves it alone.
            Mark(log, "B3");
            return j.With(j.Right, j.Left, j.Condition);
        }

        return j;
    }

    private static RaExpr RewriteProduct(RaProduct p, RaStrength s, List<string> log)
    {
        // This runs on a product before the σ above it reaches N6, because Rewrite finishes
        // children first, so joins built from a two-relation product start in name order.
        if (s >= RaStrength.Moderate
            && p.Left is RaRelation l && p.Right is RaRelation r
            && string.CompareOrdinal(Display(r), Display(l)) < 0)
        {
            Mark(log, "B3");
            return new RaProduct(p.Right, p.Left);
        }

        return p;
    }

    /// <summary>
    /// 이너조인 묶음을 단계별 맺음(((X⋈Y)⋈Z)⋈…)으로 세워 식 하나로 모아요.
    /// 단계마다 새 이름이 참조되는 연결 술어를 붙여 '곱하고 걸기'가 되지 않게 해요.
    /// </summary>
    private static RaExpr? Canonicalize(RaJoin j, List<string> log)
    {
        var operands = new List<RaExpr>();
        var conds = new List<RaCondition>();
        // Any node other than an inner join without USING, a product, a relation or a subquery
        // stops C2, and the join is left to B3.
        if (!FlattenInnerChain(j, operands, conds))
            return null;

        if (operands.Count < 3)
            return null; // 둘이면 B3 가 순서만 맞추면 돼요.
        if (conds.Any(c => c.IsOpaque))
            return null;

        // Relations sort before subqueries, because a subquery key starts with ~, which comes
        // after letters and digits in ordinal order.
        var ordered = operands.OrderBy(Display, StringComparer.Ordinal).ToList();
        if (ordered.Select(Display).SequenceEqual(operands.Select(Display), StringComparer.Ordinal))
            return null; // 이미 한 가지

        var opRefs = ordered.Select(RefNames).ToList();
        if (opRefs.Any(r => r.Count == 0))
            return null;

        var todo = new List<RaCondition>(conds);
        RaExpr acc = ordered[0];
        var available = new HashSet<string>(opRefs[0], StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < ordered.Count; i++)
        {
            available.UnionWith(opRefs[i]);
            // Each step takes every remaining condition whose refs are all available by now, so a
            // condition lands on the first join where it can be checked. Example: ((C⋈A)⋈B) with
            // C.x=A.x and A.y=B.y becomes ((A⋈B on A.y=B.y)⋈C on C.x=A.x). If no condition fits a
            // step, Combine returns null and that join carries no condition.
            var bits = todo.Where(c => c.Refs.Count > 0 && c.Refs.All(available.Contains)).ToList();
            acc = new RaJoin(RaJoinKind.Inner, acc, ordered[i],
                RaConditions.Combine(bits)!, null);
            foreach (var b in bits)
                todo.Remove(b);
        }

        // A leftover, such as a condition with no refs or with refs outside these operands,
        // abandons the rewrite so that no condition is lost.
        if (todo.Count > 0)
            return null;
        Mark(log, "C2");
        return acc;
    }

    private static bool FlattenInnerChain(
        RaExpr e, List<RaExpr> operands, List<RaCondition> conds)
    {
        switch (e)
        {
            // Conditions from both sides are collected before this join's own ON items.
            case RaJoin j when j.Kind == RaJoinKind.Inner && j.UsingColumns is null:
                if (!FlattenInnerChain(j.Left, operands, conds)) return false;
                if (!FlattenInnerChain(j.Right, operands, conds)) return false;
                if (j.Condition is not null)
                    conds.AddRange(RaConditions.Flatten(j.Condition));
                return true;
            // A product joins the chain as a link with no condition.
            case RaProduct p:
                return FlattenInnerChain(p.Left, operands, conds)
                       && FlattenInnerChain(p.Right, operands, conds);
            case RaRelation or RaSubquery:
                operands.Add(e);
                return true;
            default:
                return false; // 그 밖의 조인·연산은 이 법칙의 대상이 아니에요.
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    //  B2 — 인라인 뷰가 내보낼 열 줄이기
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 별칭이 붙은 인라인 뷰가 내보내는 열 가운데 바깥에서 쓰이지 않는 것을
    /// 그 투영에서 빼요.
    /// </summary>
    private static RaExpr PruneSubqueryProjections(RaExpr root, List<string> log)
    {
        // Every subquery, nested ones included, is collected before any change, so all candidates
        // are judged against the same tree.
        var targets = new List<RaSubquery>();
        void Collect(RaExpr e)
        {
            if (e is RaSubquery sq) targets.Add(sq);
            foreach (var c in e.Children()) Collect(c);
        }

        Collect(root);
        if (targets.Count == 0) return root;

        // 출력 열마다 이름을 구해, 바깥에서 그 이름이 쓰이는 열만 남겨요.
        var replacements = new Dictionary<RaSubquery, RaExpr>();
        foreach (var sq in targets)
        {
            // Only aliased views whose inner node is an explicit column list qualify.
            if (sq.Alias is null || sq.Inner is not RaProject { IsStar: false } cover) continue;
            var outputs = cover.Columns.Select(OutputName).ToList();
            // A single column without a derivable output name skips the whole view, since its use
            // could not be checked.
            if (outputs.Any(string.IsNullOrEmpty)) continue;
            // 위에 열을 추리는 투영이 없으면 뷰의 열이 모두 결과로 나가요.
            if (ReachesUnprojected(root, sq)) continue;

            var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Words come from everything outside this view's subtree, including other views, and
            // are matched as bare names case-insensitively; a word with the same spelling anywhere
            // keeps the column.
            CollectWords(root, sq, refs);

            var kept = new List<string>();
            // Example: view columns [id, b AS total, c], with the outside using v.total and v.id,
            // keep id and b AS total and drop c.
            for (var i = 0; i < cover.Columns.Count; i++)
                if (refs.Contains(outputs[i]!)) kept.Add(cover.Columns[i]);

            // Keeping none would leave an empty projection, and keeping all would change nothing,
            // so both cases are skipped.
            if (kept.Count == 0 || kept.Count == cover.Columns.Count) continue;
            // Keys are the node objects themselves, matched by reference, since RaSubquery defines
            // no equality of its own.
            replacements[sq] = new RaSubquery(new RaProject(kept, cover.Child), sq.Alias);
        }

        if (replacements.Count == 0) return root;
        Mark(log, "B2");

        // The tree is rebuilt in the same shape; a replaced view is returned as is, so a view
        // nested inside it is not revisited until a later pass.
        RaExpr Replace(RaExpr e) => e switch
        {
            RaSubquery sq when replacements.TryGetValue(sq, out var n) => n,
            RaSelect sel => new RaSelect(sel.Condition, Replace(sel.Child)),
            RaProject p => new RaProject(p.Columns, Replace(p.Child)),
            RaDistinct d => new RaDistinct(Replace(d.Child)),
            RaGroup g => new RaGroup(g.Keys, g.Aggregates, Replace(g.Child)),
            RaOrder o => new RaOrder(o.Items, Replace(o.Child)),
            RaSubquery sq => new RaSubquery(Replace(sq.Inner), sq.Alias),
            RaSetOp so => new RaSetOp(so.Kind, Replace(so.Left), Replace(so.Right)),
            RaProduct p => new RaProduct(Replace(p.Left), Replace(p.Right)),
            RaJoin j => j.With(Replace(j.Left), Replace(j.Right), j.Condition),
            _ => e,
        };
        return Replace(root);
    }

    /// <summary>건너뛸 인라인 뷰 바깥에서 쓰이는 열·조건 단어를 모아요.</summary>
    private static void CollectWords(
        RaExpr e, RaSubquery skip, HashSet<string> into)
    {
        // The skipped view's own subtree is excluded by reference, so its inner column names never
        // count as outside uses.
        if (ReferenceEquals(e, skip)) return;

        switch (e)
        {
            case RaProject p:
                foreach (var c in p.Columns) AddWords(c, into);
                break;
            case RaGroup g:
                foreach (var k in g.Keys) AddWords(k, into);
                foreach (var a in g.Aggregates) AddWords(a, into);
                break;
            case RaOrder o:
                foreach (var k in o.Items) AddWords(k, into);
                break;
            case RaSelect s:
                // Conditions are turned back into SQL text and tokenized the same way as column
                // strings.
                AddWords(RaSqlRenderer.RenderCond(s.Condition), into);
                break;
            case RaJoin j when j.Condition is not null:
                AddWords(RaSqlRenderer.RenderCond(j.Condition), into);
                break;
        }

        foreach (var c in e.Children()) CollectWords(c, skip, into);
    }

    /// <summary>열을 추리는 π·G 를 거치지 않고 대상 인라인 뷰에 닿는지예요.</summary>
    private static bool ReachesUnprojected(RaExpr e, RaSubquery target)
    {
        // This is true when some path from e down to the view crosses no column-limiting π or γ; a
        // star π and Π[v.*] both pass through, so Π[v.*](v) counts as reaching the view and the
        // view is left whole.
        if (ReferenceEquals(e, target)) return true;
        // v.* 처럼 뷰 이름을 붙인 별표도 뷰의 열을 모두 내보내요.
        if (e is RaProject { IsStar: false } p && !p.Columns.Any(c => c.TrimEnd().EndsWith(".*", StringComparison.Ordinal)) || e is RaGroup) return false;
        return e.Children().Any(c => ReachesUnprojected(c, target));
    }

    private static void AddWords(string text, HashSet<string> into)
    {
        // Only Word and QuotedName tokens count; symbols and other token kinds are ignored.
        foreach (var t in RaTokenizer.Tokenize(text))
            if (t.Kind is RaTokenKind.Word or RaTokenKind.QuotedName)
                into.Add(t.Text);
    }

    /// <summary>한 열 식의 출력 자리 이름 — AS 별칭 → 단독 이름 → `별칭.이름`의 이름 → 끝 단어.</summary>
    private static string? OutputName(string column)
    {
        var t = RaTokenizer.Tokenize(column);
        if (t.Count == 0) return null;

        // 마지막 AS 뒤의 이름
        for (var i = t.Count - 2; i >= 0; i--)
            if (t[i].Is("AS") && t[i + 1] is { Kind: RaTokenKind.Word or RaTokenKind.QuotedName })
                return t[i + 1].Text;

        // A bare name is its own output name, and v.x gives x in the next check.
        if (t.Count == 1 && t[0].Kind is RaTokenKind.Word or RaTokenKind.QuotedName)
            return t[0].Text;
        if (t.Count == 3 && t[1].IsSymbol(".")
            && t[0].Kind is RaTokenKind.Word or RaTokenKind.QuotedName
            && t[2].Kind is RaTokenKind.Word or RaTokenKind.QuotedName)
            return t[2].Text;

        // 끝 단어가 별칭이면 — 단 점·여는괄호 바로 뒤의 단어는 별칭이 아니라 건너뛰어요.
        if (t[^1] is { Kind: RaTokenKind.Word or RaTokenKind.QuotedName } last
            && t.Count >= 2 && !t[^2].IsSymbol(".") && !t[^2].IsSymbol("("))
            return last.Text;

        // This is reached when the last token is not a name or follows . or (; COUNT(*) cnt
        // returns cnt just above, while UPPER(name) ends in ) and gets null.
        return null;
    }

    private static void Mark(List<string> log, string id)
    {
        // Each id is kept once, in first-marked order, even though loops and repeated passes call
        // this many times.
        if (!log.Contains(id))
            log.Add(id);
    }

    // ─────────────────────────────────────────────────────────────────────
    //  참조 이름·식의 같음·부분집합
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>이 피연산자의 열을 부를 수 있는 이름(별칭·릴레이션명)이에요.</summary>
    internal static HashSet<string> RefNames(RaExpr e)
    {
        // Names are compared case-insensitively; the walk goes down to relations and aliased
        // subqueries but never into a subquery's inside.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Walk(RaExpr x)
        {
            switch (x)
            {
                case RaRelation r:
                    // An aliased relation answers only to its alias, while an unaliased HR.EMP
                    // answers to both HR.EMP and EMP.
                    if (r.Alias is not null) names.Add(r.Alias);
                    else
                    {
                        names.Add(r.Name);
                        var dot = r.Name.LastIndexOf('.');
                        // A trailing dot with nothing after it adds no short name.
                        if (dot >= 0 && dot < r.Name.Length - 1)
                            names.Add(r.Name[(dot + 1)..]); // 스키마를 뺀 이름
                    }

                    return;
                case RaSubquery s:
                    // An unaliased subquery adds nothing, which makes callers that need names give
                    // up.
                    if (s.Alias is not null) names.Add(s.Alias);
                    return;
            }

            foreach (var c in x.Children()) Walk(c);
        }

        Walk(e);
        return names;
    }

    /// <summary>릴레이션은 이름·별칭, 그 밖은 정규화한 식으로 가려요.</summary>
    private static string Display(RaExpr e) => e switch
    {
        RaRelation r => (r.Name + "|" + r.Alias).ToUpperInvariant(),
        RaSubquery s => "~" + (s.Alias ?? "").ToUpperInvariant(),
        _ => "~~" + RaNotationRenderer.Render(e),
    };

    /// <summary>
    /// Columns are compared by the tokenizer's canonical key rather than by raw text.
    /// </summary>
    private static string Canon(string s) => RaTokenizer.CanonicalKey(RaTokenizer.Tokenize(s));

    private static bool IsSubsetOf(
        IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        var bs = new HashSet<string>(b.Select(Canon), StringComparer.Ordinal);
        // Every item of a must appear in b, so an empty a always passes.
        return a.All(x => bs.Contains(Canon(x)));
    }

    private static bool SameSet(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        var x = new HashSet<string>(a.Select(Canon), StringComparer.Ordinal);
        var y = new HashSet<string>(b.Select(Canon), StringComparer.Ordinal);
        // Order and duplicates do not matter, so [a,b] and [b,a,a] count as the same set.
        return x.SetEquals(y);
    }
}


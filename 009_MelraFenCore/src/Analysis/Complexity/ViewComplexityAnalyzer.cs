/*
 * Grades a view's complexity from its SQL text. Analyze stops with NotAnalyzable when the text is
 * blank, parses it into a relational-algebra tree, and stops with Undetermined at the first
 * unsupported node it finds. Otherwise separate recursive walks count relations, subquery nesting
 * and set operations and look for grouping, while a condition walk fills one Acc accumulator.
 * These counts become ViewMetrics for ComplexityGrader.GradeView. A null view depth yields a
 * lower-bound verdict, and notes flag opaque subqueries or natural joins that may be undercounted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MelraFen.Abstractions;
using MelraFen.Core.RelationalAlgebra;

namespace MelraFen.Core.Analysis.Complexity;

/// <summary>뷰 복잡도 분석기. 순수 클래스, 실패형.</summary>
public sealed class ViewComplexityAnalyzer
{
    /// <summary>
    /// The two Reason keys fill the key slot of the failure results, next to a Korean fallback
    /// message.
    /// </summary>
    public const string ReasonViewTextMissingKey = "Cx_NA_ViewTextMissing";
    public const string ReasonRaUnsupportedKey = "Cx_Undet_RaUnsupported";
    public const string NoteOpaqueSubqueryKey = "Cx_Note_OpaqueSubquery";
    public const string NoteNaturalJoinKey = "Cx_Note_NaturalJoin";
    public const string NoteDepUnknownKey = "Cx_Note_DepUnknown";

    /// <summary>
    /// Whole-word, case-insensitive match: "select" matches but "SELECTED" does not, because D is a
    /// word character.
    /// </summary>
    private static readonly Regex RxSelectWord =
        new(@"\bSELECT\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Cancellation is checked once, after the blank-text check and before parsing; the walks below
    /// never check it.
    /// </summary>
    public ComplexityObjectResult Analyze(string owner, string name, string? viewText, int? viewDepth, CancellationToken ct)
    {
        // Null, empty or whitespace-only text returns before any parsing.
        if (string.IsNullOrWhiteSpace(viewText))
            return NotAnalyzable(owner, name, ReasonViewTextMissingKey, "뷰 원문을 읽지 못했습니다");

        ct.ThrowIfCancellationRequested();
        var ra = RaSqlParser.Parse(viewText);

        // A single unsupported node anywhere in the tree makes the whole view Undetermined, with
        // no partial metrics.
        var unsupported = FindUnsupported(ra);
        if (unsupported != null)
            return Undetermined(owner, name, ReasonRaUnsupportedKey, $"구문 미지원: {unsupported.Reason} [{unsupported.ReasonKey}]");

        int relationCount = CountRelations(ra);
        // This is nesting depth, not a count of subqueries.
        int relatSubq = SubqDepth(ra);
        int setop = CountSetOps(ra);
        bool aggregated = HasGroup(ra);

        var acc = new Acc();
        WalkConditions(ra, subqAncestors: 0, acc);

        // Example: a nesting depth of 1 where an opaque SELECT atom sits inside that subquery
        // gives cand 2, so subqMax is 2.
        int subqMax = Math.Max(relatSubq, acc.MaxOpaqueCand);
        // Example: 3 counted atoms, USING(a, b) and one NATURAL join give 3 + 2 + 1 = 6; each
        // natural join adds only one.
        int predicateSum = acc.PredicateCount + acc.UsingColumns + acc.NaturalJoins;
        bool hasOpaque = acc.OpaqueSelectAtoms > 0 || acc.NaturalJoins > 0;

        var metrics = new ViewMetrics(relationCount, subqMax, predicateSum, setop, viewDepth, aggregated, hasOpaque);
        var outcome = ComplexityGrader.GradeView(metrics);

        var notes = new List<string>();
        if (acc.OpaqueSelectAtoms > 0) notes.Add("조건 속 부질의는 1단으로 접혀 실제보다 낮게 측정될 수 있음");
        if (acc.NaturalJoins > 0) notes.Add("NATURAL 조인의 실제 공통 컬럼 수 미상 — 술어 수가 실제보다 낮게 측정될 수 있음");

        ComplexityVerdictKind verdict;
        // A missing view depth still yields a grade, but only as a lower bound.
        if (viewDepth == null)
        {
            verdict = ComplexityVerdictKind.GradedLowerBound;
            notes.Add("뷰 깊이 미확인(종속성 조회 실패)");
        }
        else
        {
            verdict = ComplexityVerdictKind.Graded;
        }

        return new ComplexityObjectResult(owner, name, DbObjectType.View, verdict, outcome.Grade, outcome,
            null, null, Array.Empty<ComplexityMemberResult>(), null, metrics, notes);
    }

    /// <summary>
    /// Every RaRelation node counts, including ones inside subqueries, so a table referenced twice
    /// counts twice.
    /// </summary>
    private static int CountRelations(RaExpr n) => (n is RaRelation ? 1 : 0) + n.Children().Sum(CountRelations);
    /// <summary>
    /// Example: a subquery nested in a subquery gives 2; two sibling subqueries give 1.
    /// </summary>
    private static int SubqDepth(RaExpr n)
    {
        int own = n is RaSubquery ? 1 : 0;
        int child = 0; foreach (var c in n.Children()) child = Math.Max(child, SubqDepth(c));
        return own + child;
    }
    private static int CountSetOps(RaExpr n) => (n is RaSetOp ? 1 : 0) + n.Children().Sum(CountSetOps);
    private static bool HasGroup(RaExpr n) => n is RaGroup || n.Children().Any(HasGroup);

    /// <summary>WHERE/ON 조건 트리를 밑으로 파고들며 술어·구문 묶음을 센다. subqAncestors = 이 노드를 감싼 부질의 수.</summary>
    private static void WalkConditions(RaExpr n, int subqAncestors, Acc acc)
    {
        // Only RaSelect and RaJoin nodes carry conditions; a join's condition may be null.
        if (n is RaSelect s) InspectCondition(s.Condition, subqAncestors, acc);
        else if (n is RaJoin j)
        {
            if (j.Condition != null) InspectCondition(j.Condition, subqAncestors, acc);
            // Each USING column counts as one predicate.
            if (j.UsingColumns is { Count: > 0 }) acc.UsingColumns += j.UsingColumns.Count;
            if (j.Kind == RaJoinKind.Natural) acc.NaturalJoins++;
        }

        // A subquery node raises the ancestor count only for its children, not for its own
        // conditions.
        int next = subqAncestors + (n is RaSubquery ? 1 : 0);
        foreach (var c in n.Children()) WalkConditions(c, next, acc);
    }

    private static void InspectCondition(RaCondition cond, int subqAncestors, Acc acc)
    {
        foreach (var atom in CollectAtoms(cond))
        {
            // Always-true atoms add no predicate, but they are still checked for an embedded
            // SELECT.
            if (!atom.IsAlwaysTrue) acc.PredicateCount++;
            if (atom.IsOpaque && RxSelectWord.IsMatch(atom.Text))
            {
                acc.OpaqueSelectAtoms++;
                int cand = subqAncestors + 1; // 원자속 부질의가 1단 더 얹힘(보수적 상계)
                if (cand > acc.MaxOpaqueCand) acc.MaxOpaqueCand = cand;
            }
        }
    }

    /// <summary>
    /// Flattens AND, OR and NOT into their leaf atoms in order, dropping the connectives; any other
    /// condition type yields nothing.
    /// </summary>
    private static IEnumerable<RaAtom> CollectAtoms(RaCondition cond)
    {
        switch (cond)
        {
            case RaAtom a: yield return a; yield break;
            case RaAnd an: foreach (var i in an.Items) foreach (var a in CollectAtoms(i)) yield return a; yield break;
            case RaOr or: foreach (var i in or.Items) foreach (var a in CollectAtoms(i)) yield return a; yield break;
            case RaNot not: foreach (var a in CollectAtoms(not.Inner)) yield return a; yield break;
        }
    }

    /// <summary>
    /// Depth-first pre-order search that returns the first unsupported node it reaches.
    /// </summary>
    private static RaUnsupported? FindUnsupported(RaExpr n)
    {
        if (n is RaUnsupported u) return u;
        foreach (var c in n.Children())
        {
            var hit = FindUnsupported(c);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>
    /// Failure results carry no grade, outcome or metrics, and their notes are empty.
    /// </summary>
    private static ComplexityObjectResult NotAnalyzable(string owner, string name, string key, string fallback) =>
        new(owner, name, DbObjectType.View, ComplexityVerdictKind.NotAnalyzable, null, null,
            key, fallback, Array.Empty<ComplexityMemberResult>(), null, null, Array.Empty<string>());

    private static ComplexityObjectResult Undetermined(string owner, string name, string key, string fallback) =>
        new(owner, name, DbObjectType.View, ComplexityVerdictKind.Undetermined, null, null,
            key, fallback, Array.Empty<ComplexityMemberResult>(), null, null, Array.Empty<string>());

    /// <summary>
    /// A new Acc is made for each Analyze call, so the analyzer itself holds no state between
    /// calls.
    /// </summary>
    private sealed class Acc
    {
        public int PredicateCount, UsingColumns, NaturalJoins, OpaqueSelectAtoms, MaxOpaqueCand;
    }
}

/*
 * Turns raw PL/SQL or view metrics into a single grade plus a reason text. Each metric is placed
 * in one of five value bands of its indicator table and, inside that band, in one of four
 * subdivisions: a linear quarter of the range for bands 0–3, or an explicit sub-range list for the
 * open band 4. Reduce picks the dominant axis. A call cycle or GROUP BY modifier then adds one
 * subdivision, capped at 3. The grade is 4×band + subdivision + 1, with PL/SQL adding 4 more for
 * long bodies. BuildReason renders the dominant value, its band range and the applied modifiers as
 * text.
 */
using System.Globalization;

namespace MelraFen.Core.Analysis.Complexity;

/// <summary>
/// Complexity grading engine (PL/SQL 3 indicators + View 4 indicators plus the optional
/// view depth). This is PURE (no I/O, no randomness): metrics → band(4)×subdivision
/// (4)×modifiers → one grade 4..20, the dominant indicator and the grading reason.
/// </summary>
public static class ComplexityGrader
{
    /// <summary>
    /// Returned as the reason key on the outcome of both grading methods.
    /// </summary>
    public const string ReasonGradedKey = "Cx_Reason_Graded";
    public const string ModLocDemotionKey = "Cx_Mod_LocDemotion";
    public const string ModCallCycleKey = "Cx_Mod_CallCycle";
    public const string ModAggregationKey = "Cx_Mod_Aggregation";

    /// PL/SQL program complexity (CC/COG/NEST).
    private static readonly ComplexityBandInfo CcBand = new(
        "CC",
        new (int, int?)[] { (1, 10), (11, 20), (21, 50), (51, 100), (101, null) },
        new (int, int?)[] { (101, 150), (151, 250), (251, 500), (501, null) },
        "Cx_Prov_Cc");

    /// <summary>
    /// Each band table here lists five contiguous bands, the last open-ended, and four sub-ranges
    /// of that open band starting at its lower bound, so a value at or above the first lower bound
    /// lands in exactly one band.
    /// </summary>
    private static readonly ComplexityBandInfo CogBand = new(
        "COG",
        new (int, int?)[] { (0, 7), (8, 15), (16, 30), (31, 60), (61, null) },
        new (int, int?)[] { (61, 90), (91, 150), (151, 300), (301, null) },
        "Cx_Prov_Cog");

    /// <summary>
    /// Past band 4's start the sub-ranges single out depths 9 and 10, then 11–12, then 13 and
    /// deeper.
    /// </summary>
    private static readonly ComplexityBandInfo NestBand = new(
        "NEST",
        new (int, int?)[] { (0, 2), (3, 4), (5, 6), (7, 8), (9, null) },
        new (int, int?)[] { (9, 9), (10, 10), (11, 12), (13, null) },
        "Cx_Prov_Nest");

    /// View group: relation references T, subquery depth, predicate count, set-op count,
    /// view depth.
    private static readonly ComplexityBandInfo TBand = new(
        "T",
        new (int, int?)[] { (0, 2), (3, 4), (5, 8), (9, 16), (17, null) },
        new (int, int?)[] { (17, 24), (25, 32), (33, 64), (65, null) },
        "Cx_Prov_T");

    /// <summary>
    /// Bands 0–3 each hold one value, so a depth of 0 to 3 always gets subdivision 0; only depths
    /// of 4 and more vary it.
    /// </summary>
    private static readonly ComplexityBandInfo SubqBand = new(
        "SUBQ",
        new (int, int?)[] { (0, 0), (1, 1), (2, 2), (3, 3), (4, null) },
        new (int, int?)[] { (4, 4), (5, 5), (6, 7), (8, null) },
        "Cx_Prov_Subq");

    private static readonly ComplexityBandInfo PredBand = new(
        "PRED",
        new (int, int?)[] { (0, 3), (4, 7), (8, 15), (16, 31), (32, null) },
        new (int, int?)[] { (32, 47), (48, 63), (64, 127), (128, null) },
        "Cx_Prov_Pred");

    private static readonly ComplexityBandInfo SetBand = new(
        "SET",
        new (int, int?)[] { (0, 0), (1, 1), (2, 3), (4, 7), (8, null) },
        new (int, int?)[] { (8, 11), (12, 15), (16, 31), (32, null) },
        "Cx_Prov_Set");

    /// <summary>
    /// Scored only when the view depth is known; see GradeView.
    /// </summary>
    private static readonly ComplexityBandInfo DepBand = new(
        "DEP",
        new (int, int?)[] { (0, 0), (1, 1), (2, 2), (3, 3), (4, null) },
        new (int, int?)[] { (4, 4), (5, 5), (6, 7), (8, null) },
        "Cx_Prov_Dep");

    /// The PL/SQL band table.
    public static IReadOnlyList<ComplexityBandInfo> PlSqlBandTable { get; } =
        new[] { CcBand, CogBand, NestBand };

    /// The View band table.
    public static IReadOnlyList<ComplexityBandInfo> ViewBandTable { get; } =
        new[] { TBand, SubqBand, PredBand, SetBand, DepBand };

    /// <summary>PL/SQL axis = MAX(CC, COG, NEST).</summary>
    public static GradeOutcome GradePlSql(PlSqlMetrics m)
    {
        var axes = new[]
        {
            Axis(CcBand, m.Cc),
            Axis(CogBand, m.Cog),
            Axis(NestBand, m.Nest),
        };
        // Example: Cc 15 lies in band 1 (11–20) with subdivision 4×(15−11)/10 = 1; with Cog 5 and
        // Nest 0 in band 0, CC dominates at band 1, subdivision 1.
        var (baseGrade, baseSub, provIndicator, provValue) = Reduce(axes);

        // A null InCallCycle counts as no cycle.
        var inCycle = m.InCallCycle == true;
        // The cap keeps the bump inside the band, so subdivision 3 plus a cycle stays 3 instead of
        // reaching the next band's grades.
        var demote = Math.Min(3, baseSub + (inCycle ? 1 : 0));
        var locTag = m.Loc > 1000 ? 1 : 0; // LOC>1000 ⇒ +4 grades
        // Continuing the example: 4×1 + 1 + 1 = 6, or 7 in a call cycle; a 1200-line body adds 4
        // for 10 or 11. Band 4 with subdivision 3 already gives 20, so the cap matters only with
        // the LOC bonus.
        var grade = Math.Min(20, 4 * baseGrade + demote + 1 + 4 * locTag);

        // The reason records the subdivision before the cycle bump, and the LOC only when the
        // bonus applied.
        var reason = BuildReason(
            dominant: provIndicator,
            domValue: provValue,
            bBase: baseGrade,
            sBase: baseSub,
            callCycle: inCycle,
            aggregation: false,
            loc: locTag == 1 ? m.Loc : null);
        return new GradeOutcome(grade, baseGrade, demote, provIndicator.Indicator, ReasonGradedKey, reason);
    }

    /// <summary>
    /// View/MView axis = MAX(T, SUBQ, PRED, SET), plus DEP on the view depth when it is known.
    /// GROUP BY aggregation raises the subdivision by one.
    /// </summary>
    public static GradeOutcome GradeView(ViewMetrics m)
    {
        var axes = new List<(ComplexityBandInfo B, int V, int Rank, int Sub)>
        {
            Axis(TBand, m.RelationRefs),
            Axis(SubqBand, m.SubqueryDepth),
            Axis(PredBand, m.PredicateCount),
            Axis(SetBand, m.SetOpCount),
        };
        // Without a known depth the DEP axis is left out, so it cannot take dominance.
        if (m.ViewDepth is { } depth)
        {
            axes.Add(Axis(DepBand, depth));
        }

        var (baseGrade, baseSub, provIndicator, provValue) = Reduce(axes.ToArray());

        var demote = Math.Min(3, baseSub + (m.HasAggregation ? 1 : 0));
        // No cap is applied here: with band at most 4 and demote at most 3, the grade tops out at
        // 4×4 + 3 + 1 = 20.
        var grade = 4 * baseGrade + demote + 1;

        var reason = BuildReason(provIndicator, provValue, baseGrade, baseSub, false, m.HasAggregation, null);
        return new GradeOutcome(grade, baseGrade, demote, provIndicator.Indicator, ReasonGradedKey, reason);
    }

    private static (ComplexityBandInfo B, int V, int Rank, int Sub) Axis(ComplexityBandInfo band, int value)
        => (band, value, BandOf(band, value), SubOf(band, value, BandOf(band, value)));

    /// Dominance = max band; among tied bands the highest subdivision wins, and on a full
    /// tie the first axis in table order keeps the label.
    private static (int Grade, int Sub, ComplexityBandInfo B, int V) Reduce(
        (ComplexityBandInfo B, int V, int Rank, int Sub)[] axes)
    {
        // BandOf never returns a negative band, so starting at 0 finds the true maximum.
        var maxRank = 0;
        foreach (var a in axes)
        {
            maxRank = Math.Max(maxRank, a.Rank);
        }

        // Starting below every subdivision lets the first axis at the top band win the first
        // comparison, and the strict greater-than keeps the earlier axis when subdivisions are
        // equal. Callers pass at least three axes; an empty array would fail at axes[0].
        var chosen = -1;
        var provB = axes[0].B;
        var provV = axes[0].V;
        foreach (var a in axes)
        {
            if (a.Rank == maxRank && a.Sub > chosen)
            {
                chosen = a.Sub;
                provB = a.B;
                provV = a.V;
            }
        }

        return (maxRank, chosen, provB, provV);
    }

    private static int BandOf(ComplexityBandInfo band, int value)
    {
        // The first matching band wins. A value below the first lower bound, such as CC 0 against
        // 1–10, matches none and falls back to band 0.
        for (var i = 0; i < band.Bands.Count; i++)
        {
            var (lo, hi) = band.Bands[i];
            if (hi is null ? value >= lo : value >= lo && value <= hi)
            {
                return i;
            }
        }

        return 0;
    }

    private static int SubOf(ComplexityBandInfo band, int value, int rank)
    {
        if (rank < 4)
        {
            var (lo, hi) = band.Bands[rank];
            // Bands 0–3 are closed, so hi is present. Example: T 7 in band 2 (5–8) has width 4,
            // giving 4×2/4 = 2.
            var width = hi!.Value - lo + 1;
            return Math.Min(3, 4 * (value - lo) / width);
        }

        // Band 4 uses the explicit sub-ranges instead; for example, CC 300 falls in 251–500,
        // subdivision 2.
        for (var i = 0; i < band.B4Subdivisions.Count; i++)
        {
            var (lo, hi) = band.B4Subdivisions[i];
            if (hi is null ? value >= lo : value >= lo && value <= hi)
            {
                return i;
            }
        }

        return 3;
    }

    private static string BuildReason(
        ComplexityBandInfo dominant,
        int domValue,
        int bBase,
        int sBase,
        bool callCycle,
        bool aggregation,
        int? loc)
    {
        string band;
        if (bBase < 4)
        {
            // Closed bands print their range; the subdivision shown is the one before modifiers.
            var (lo, hi) = dominant.Bands[bBase];
            band = string.Create(CultureInfo.InvariantCulture, $"밴드 {bBase}({lo}–{hi!.Value}) 세분 {sBase}");
        }
        else
        {
            // The open band prints only its lower bound.
            band = string.Create(CultureInfo.InvariantCulture, $"밴드 4(≥{dominant.Bands[4].Item1}) 세분 {sBase}");
        }

        var text = string.Create(CultureInfo.InvariantCulture, $"{dominant.Indicator}={domValue} → {band}");

        // Modifier notes are appended in a fixed order: call cycle, aggregation, then LOC.
        if (callCycle)
        {
            text += " · 재귀/순환 호출 → 세분 +1";
        }

        if (aggregation)
        {
            text += " · GROUP BY 집계 → 세분 +1";
        }

        if (loc is { } code)
        {
            text += string.Create(CultureInfo.InvariantCulture, $" · LOC {code}>1000 → 등급 +4(상한 20)");
        }

        return text;
    }
}

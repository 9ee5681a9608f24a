using MelraFen.Abstractions;

namespace MelraFen.Core.Analysis.Complexity;

/// <summary>
/// The assessment result for a single target object.
/// <para>
/// <b>XAI contract.</b> The human-readable justification is NEVER embedded by the
/// assessor — the core stays presentation-free. Instead, <see cref="ReasonKey"/>
/// (the shared i18n key) + <see cref="ReasonFallback"/> (English fallback) carry
/// the reason, and every contributing signal is reachable from
/// <see cref="ComplexityMemberResult.Signals"/> (truthful weights, actual locations) for the CLI
/// renderer to localize.
/// </para>
/// </summary>
/// <param name="Owner">The owning schema of the target (empty when unknown).</param>
/// <param name="Name">The object name of the target.</param>
/// <param name="Type">The recognized <see cref="DbObjectType"/> (never null — the assessor only scores existing, recognized objects).</param>
/// <param name="Verdict">
/// The assessment verdict. Recommendation verdicts carry a <see cref="Grade"/>;
/// <see cref="ComplexityVerdictKind.NonRecommendableDriverAbsent"/> carries an
/// <see cref="Outcome"/>; the rest carry neither.
/// </param>
/// <param name="Grade">The 1..10 complexity grade (1 = simple, 10 = complex) for recommendation verdicts; otherwise null.</param>
/// <param name="Outcome">The advisory grade outcome for the non-recommendable path; otherwise null.</param>
/// <param name="ReasonKey">The i18n key for the lead reason; the human text lives in the translation files, localized at the edge.</param>
/// <param name="ReasonFallback">The English fallback for <paramref name="ReasonKey"/>.</param>
/// <param name="Members">The per-member results (one entry for non-composite targets; the constituent packaged routines for PACKAGE/TYPE_BODY).</param>
/// <param name="WorstMemberMetrics">The recommendation-corridor driver metrics of the heavier member; null for outcomes that carry none.</param>
/// <param name="ViewMetrics">The view metrics when the target is a view; otherwise null.</param>
/// <param name="Notes">Informational notes (e.g. precision caveats); empty when none. Always English fallback copy — core stays presentation-free.</param>
public sealed record ComplexityObjectResult(
    string Owner,
    string Name,
    DbObjectType Type,
    ComplexityVerdictKind Verdict,
    int? Grade,
    GradeOutcome? Outcome,
    string ReasonKey,
    string ReasonFallback,
    IReadOnlyList<ComplexityMemberResult> Members,
    PlSqlMetrics? WorstMemberMetrics,
    ViewMetrics? ViewMetrics,
    IReadOnlyList<string> Notes);

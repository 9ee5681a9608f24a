namespace MelraFen.Core.Analysis.Complexity;

/// <summary>
/// The band table for a per-member signal, carried by
/// <see cref="ComplexitySignal"/>. The band table is carried as VALUES with a provenance KEY
/// (resolved to human text at the CLI presentation edge) rather than baked
/// constants, so the band derivation travels with the score.
/// </summary>
/// <param name="Indicator">Configured indicator label.</param>
/// <param name="Bands">
/// Ordered bands: each entry is <c>(Min, Max)</c>, both inclusive; a null upper bound
/// means "no upper bound" (the top band).
/// </param>
/// <param name="B4Subdivisions">
/// Optional informational sub-division of the top band; empty for indicators that have none.
/// Never a RECOMMENDATION — verdicts stay at the band-level boundaries.
/// </param>
/// <param name="ProvenanceKey">
/// The i18n key for this indicator's band-derivation provenance, e.g.
/// <c>complexity.provenance.volume-derived</c>, <c>complexity.provenance.calibration-revisable-future</c>
/// or <c>complexity.provenance.project-internal-evidence</c>.
/// </param>
public sealed record ComplexityBandInfo(
    string Indicator,
    IReadOnlyList<(int Min, int? Max)> Bands,
    IReadOnlyList<(int Min, int? Max)> B4Subdivisions,
    string ProvenanceKey);

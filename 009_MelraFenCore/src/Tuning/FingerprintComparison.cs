namespace MelraFen.Core.Tuning;

/// <summary>
/// 기준 SQL(baseline) vs 후보 SQL(candidate) 한 쌍의 결과 검증 결과 — 두 <see cref="SqlFingerprintResult"/> 와 판정,
/// 그리고 판정을 확정할 수 없거나 건너뛴 경우의 사유를 묶는다.
/// </summary>
public sealed record FingerprintComparison(
    FingerprintVerdict Verdict,
    SqlFingerprintResult Baseline,
    SqlFingerprintResult Candidate,
    string? InconclusiveReason);

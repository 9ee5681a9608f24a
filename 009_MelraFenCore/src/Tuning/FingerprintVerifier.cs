namespace MelraFen.Core.Tuning;

/// <summary>
/// 기준/후보 SQL 두 결과 검증 결과의 순수 판정 로직 — 실행/해시 계산은 하지 않는다.
/// </summary>
public static class FingerprintVerifier
{
    /// <summary>
    /// 두 실행 결과를 비교해 판정한다.
    /// </summary>
    public static FingerprintComparison VerifyEquivalence(SqlFingerprintResult baseline, SqlFingerprintResult candidate)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(candidate);

        // 어느 한쪽이라도 실패하면 해시 비교 자체가 성립하지 않으므로 Skipped.
        if (!baseline.Succeeded || !candidate.Succeeded)
        {
            // Failure is checked first because a failed run's hashes can't be compared. The reason
            // names each side that failed.
            var reason = BuildSkippedReason(baseline, candidate);
            return new FingerprintComparison(FingerprintVerdict.Skipped, baseline, candidate, reason);
        }

        // 순서 포함 해시가 같으면 Identical.
        if (string.Equals(baseline.OrderedHash, candidate.OrderedHash, StringComparison.Ordinal))
        {
            // The ordered match is tested before the unordered hashes, so identical order is
            // reported as Identical rather than SameSet.
            return new FingerprintComparison(FingerprintVerdict.Identical, baseline, candidate, InconclusiveReason: null);
        }

        // 순서 포함 해시가 다르고 순서 무시 해시를 쓸 수 없으면 Inconclusive.
        if (!baseline.UnorderedAvailable || !candidate.UnorderedAvailable)
        {
            // Without an unordered hash on both sides, differing ordered hashes can't distinguish
            // a reordering from different rows.
            var reason = BuildInconclusiveReason(baseline, candidate);
            return new FingerprintComparison(FingerprintVerdict.Inconclusive, baseline, candidate, reason);
        }

        // 순서 무시 해시까지 다르면 Different, 같으면 SameSet.
        if (!string.Equals(baseline.UnorderedHash, candidate.UnorderedHash, StringComparison.Ordinal))
        {
            // Differing unordered hashes mean the row sets differ, not just their order.
            return new FingerprintComparison(FingerprintVerdict.Different, baseline, candidate, InconclusiveReason: null);
        }

        // Same unordered hash but different ordered hash means the same rows came back in a
        // different order.
        return new FingerprintComparison(FingerprintVerdict.SameSet, baseline, candidate, InconclusiveReason: null);
    }

    private static string BuildSkippedReason(SqlFingerprintResult baseline, SqlFingerprintResult candidate)
    {
        var parts = new List<string>();
        if (!baseline.Succeeded) parts.Add("기준(before) 실행 실패: " + (baseline.ErrorMessage ?? "사유 없음"));
        if (!candidate.Succeeded) parts.Add("대안(after) 실행 실패: " + (candidate.ErrorMessage ?? "사유 없음"));
        // If both sides failed, both reasons appear, joined by " / ".
        return string.Join(" / ", parts);
    }

    private static string BuildInconclusiveReason(SqlFingerprintResult baseline, SqlFingerprintResult candidate)
    {
        var parts = new List<string>();
        if (!baseline.UnorderedAvailable) parts.Add("기준(before): " + (baseline.UnorderedSkippedReason ?? "unordered 해시 계산 불가"));
        if (!candidate.UnorderedAvailable) parts.Add("대안(after): " + (candidate.UnorderedSkippedReason ?? "unordered 해시 계산 불가"));
        // Only the sides that lack an unordered hash are listed. A null reason falls back to the
        // fixed text.
        return string.Join(" / ", parts);
    }
}

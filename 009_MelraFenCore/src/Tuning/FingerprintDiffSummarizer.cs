namespace MelraFen.Core.Tuning;

/// <summary>
/// 결과 검증 불일치의 행 차이 요약 — 기준/후보 샘플 행을 키 집합으로 비교하는 순수 정책.
/// </summary>
public static class FingerprintDiffSummarizer
{
    /// <summary>
    /// 검증 결과의 기준/후보 샘플 행을 행 키(컬럼명 순으로 정렬한 "이름=값" 연결)로 비교해
    /// 기준쪽에만 있는 키 수/후보쪽에만 있는 키 수를 계산한다(행 순서 영향 없음, 값은 ToString 기준).
    /// </summary>
    public static (int BaselineOnly, int CandidateOnly) Summarize(FingerprintComparison verification)
    {
        ArgumentNullException.ThrowIfNull(verification);
        var baseRows = verification.Baseline.SampleRows;
        var candRows = verification.Candidate.SampleRows;

        // Sets drop duplicate rows, so counts are of distinct keys. Two identical rows on one side
        // and one on the other count as no difference.
        var baseKeys = new HashSet<string>(baseRows.Select(RowKey), StringComparer.Ordinal);
        var candKeys = new HashSet<string>(candRows.Select(RowKey), StringComparer.Ordinal);

        var baselineOnly = baseKeys.Count(k => !candKeys.Contains(k));
        var candidateOnly = candKeys.Count(k => !baseKeys.Contains(k));
        return (baselineOnly, candidateOnly);
    }

    /// <summary>
    /// Keys are sorted ordinally, so dictionary order doesn't matter. For example, {B=2, A=null}
    /// becomes "A=&lt;&lt;&lt;NULL&gt;&gt;&gt;~|~B=2".
    /// </summary>
    private static string RowKey(IReadOnlyDictionary<string, object?> row) =>
        string.Join("~|~", row.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key + "=" + (kv.Value?.ToString() ?? "<<<NULL>>>")));
}

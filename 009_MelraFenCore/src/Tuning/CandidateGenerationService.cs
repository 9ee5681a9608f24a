using MelraFen.Core.Optimization;

namespace MelraFen.Core.Tuning;

/// <summary>
/// 기준 SQL 하나로부터 최대 <c>MaxCandidates</c>개의 SQL 재작성 후보를 만든다.
/// 이 서비스는 후보 생성만 맡는다 — 결과 검증은 다른 서비스가 담당한다.
///
/// 후보는 직접 파싱/치환으로 만들지 않고, <see cref="SqlOptimizer"/> 가 낸 힌트의 SuggestedSql 만 소비한다.
/// 생성된 후보는 "재작성 제안"일 뿐 의미 동치를 주장하지 않는다.
/// </summary>
public sealed class CandidateGenerationService : ICandidateGenerationService
{
    private readonly SqlOptimizer _optimizer;

    /// <summary>
    /// 기본 생성자 — 기본 <see cref="SqlOptimizer"/> 를 내부에서 만든다.
    /// </summary>
    public CandidateGenerationService() : this(new SqlOptimizer())
    {
    }

    /// <summary>
    /// 테스트/composition 용 — 다른 <see cref="SqlOptimizer"/> 인스턴스를 주입한다.
    /// </summary>
    public CandidateGenerationService(SqlOptimizer optimizer)
    {
        _optimizer = optimizer ?? throw new ArgumentNullException(nameof(optimizer));
    }

    /// <inheritdoc />
    public IReadOnlyList<SqlCandidate> Generate(string baselineSql, CandidateGenerationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (string.IsNullOrWhiteSpace(baselineSql))
        {
            // 빈 SQL 이면 후보도 없다.
            return Array.Empty<SqlCandidate>();
        }

        // If the result is clean, there are no hints to draw candidates from, so an empty list is
        // returned.
        var result = _optimizer.Run(baselineSql, null);
        if (result.IsClean)
        {
            return Array.Empty<SqlCandidate>();
        }

        // Both sides are trimmed before comparing, so a suggestion that differs from the baseline
        // only by outer whitespace is not a candidate.
        var baselineTrimmed = baselineSql.Trim();
        // The comparison is ordinal, so text that differs only in case or inner whitespace still
        // counts as a separate candidate.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<SqlCandidate>();

        foreach (var hint in result.Hints)
        {
            // The cap is checked before each hint, so MaxCandidates of zero or less returns an
            // empty list.
            if (ordered.Count >= options.MaxCandidates) break;

            var suggested = hint.SuggestedSql;
            if (string.IsNullOrWhiteSpace(suggested)) continue;

            var trimmed = suggested.Trim();

            // 기준 SQL 과 동일한 문자열은 후보가 아니다.
            if (string.Equals(trimmed, baselineTrimmed, StringComparison.Ordinal)) continue;

            // 같은 본문 중복 제거(먼저 나온 힌트의 후보 하나만 남긴다).
            if (!seen.Add(trimmed)) continue;

            // Candidates keep the optimizer's hint order. When two hints suggest the same text,
            // the earlier hint supplies the label and rationale.
            ordered.Add(new SqlCandidate(
                Sql: trimmed,
                Label: hint.Title,
                RuleId: hint.RuleId,
                Severity: hint.Severity,
                Rationale: hint.WhySlow,
                LabelKey: hint.TitleKey,
                LabelArgs: hint.TitleArgs,
                RationaleKey: hint.WhySlowKey,
                RationaleArgs: hint.WhySlowArgs));
        }

        return ordered;
    }
}

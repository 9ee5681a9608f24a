using System;
using System.Linq;
using MelraFen.Core.Optimization.PlSql;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

/// <summary>
/// 튜닝 추천 한 줄 — <c>PlSqlRecommendation</c> 을 감싼다.
/// </summary>
public sealed class DiagramTuningRow
{
    public PlSqlRecommendation Source { get; }

    public DiagramTuningRow(PlSqlRecommendation source) => Source = source;

    public string RuleId => Source.RuleId;

    public string SeverityColor => Source.Hint.SeverityColor;

    // Hint.Title/WhySlow 는 영문 폴백, TitleKey/WhySlowKey 가 같은 값을 지니고 번역이 앞이다.
    // 모르는 키·영문 OS 면 L.T 가 영문 폴백을 그대로 돌려주므로 스코프는 그리는 순간으로 충분하다.
    public string Title
    {
        get
        {
            var translated = L.T(Source.TitleKey, Source.Hint.Title);
            // When TitleKey is null, empty or whitespace, the lookup result is ignored and the
            // English hint title is shown as is.
            return string.IsNullOrWhiteSpace(Source.TitleKey)
                ? Source.Hint.Title
                : translated;
        }
    }

    public string Location => Source.Location;

    /// <summary>impact 는 0–15 를 3 씩 나눠 막대로 그린다. 0 은 점 하나 — 자리는 비우지 않는다.</summary>
    public string ImpactText
    {
        get
        {
            // Impact is clamped to 0–15, then divided into steps of 3 and rounded, giving 0–5
            // bars. For example, 7 → 2.33 → 2 bars, 2 → 0.67 → 1 bar, 1 → 0.33 → 0, and 15 or more
            // → 5 bars. A negative value counts as 0. Dividing by 3 never gives an exact .5, so
            // the midpoint rounding mode does not matter here.
            var steps = (int)Math.Round(Math.Clamp(Source.Impact, 0, 15) / 3.0);
            // Zero steps shows a single dot instead of an empty string, so the column keeps its
            // width and the row does not read as missing data.
            return steps > 0 ? new string('▮', Math.Max(1, steps)) : "·";
        }
    }

    /// <summary>
    /// Unlike Title, this passes WhySlowKey straight to L.T with no blank-key check.
    /// </summary>
    public string WhyText => L.T(Source.WhySlowKey, Source.Hint.WhySlow);
    public string DescriptionText => Source.Hint.Description;

    public string EvidenceText => Source.Evidence;

    public string SuggestedText => Source.Hint.SuggestedSql;

    /// <summary>근거 조각 — 규칙이 가리킨 문장들을 줄 번호와 함께.</summary>
    public string SliceText => string.Join(Environment.NewLine,
        Source.Slice.Select(s => $"{s.Line,5}: {s.Raw}"));
}

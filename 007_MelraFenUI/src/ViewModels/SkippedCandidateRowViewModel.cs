using MelraFen.UI.Themes;

namespace MelraFen.UI.ViewModels;

/// <summary>
/// "제외된 후보" 표의 한 행. ReasonKey / ReasonFallback 은 XAML 바인딩 대상이 아니라
/// ReasonText 계산용으로만 쓰는 내부 필드다 — XAML 은 Name(후보 이름)과 ReasonText 만 본다.
/// </summary>
public sealed class SkippedCandidateRowViewModel
{
    /// <summary>
    /// The row keeps only the key and the fallback, not translated text, so ReasonText follows a
    /// language change made after the row is built.
    /// </summary>
    public SkippedCandidateRowViewModel(CandidateCardViewModel card, string reasonKey, string reasonFallback)
    {
        Card = card ?? throw new ArgumentNullException(nameof(card));
        ReasonKey = reasonKey;
        ReasonFallback = reasonFallback;
    }

    public CandidateCardViewModel Card { get; }

    private string ReasonKey { get; }

    private string ReasonFallback { get; }

    /// <summary>후보 이름 — 후보 카드의 표시 라벨.</summary>
    public string Name => Card.DisplayLabel;

    /// <summary>제외 이유 한 줄, 현재 언어로 변환. 모르는 키면 fallback 그대로.</summary>
    public string ReasonText => L.T(ReasonKey, ReasonFallback);
}

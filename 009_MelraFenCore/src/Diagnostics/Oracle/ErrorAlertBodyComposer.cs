using MelraFen.Abstractions.Diagnostics;

namespace MelraFen.Core.Diagnostics.Oracle;

/// <summary>
/// 오류 알림 본문 합성기. 사전 문구가 있으면 아이콘·제목·설명을,
/// 없으면 미등록 안내 문구(있을 때)와 요약 텍스트를 보여줘요.
/// </summary>
public static class ErrorAlertBodyComposer
{
    /// <summary>알림 본문을 합성해요.</summary>
    public static string Build(ErrorPhrase? phrase, string? noDictNotice, string? digestShortText)
        => phrase is { } p
            ? $"{p.Icon} {p.Title}\n{p.Description}"
            : string.IsNullOrEmpty(noDictNotice)
                ? digestShortText!
                : noDictNotice + "\n" + digestShortText;
}

namespace MelraFen.Core.Ui;

/// <summary>
/// 적용 확정 — 저장된 글꼴 값에 설치 목록과 대조해 실제 적용 글꼴·상태를 확정한다.
/// 대조: chain 순서대로 case-insensitive(FamilyName 또는 DisplayName 일치). 미설치면 기본 fallback.
/// </summary>
public sealed class FontResolver
{
    private readonly IInstalledFontCatalog _catalog;

    public FontResolver(IInstalledFontCatalog catalog) => _catalog = catalog;

    /// <summary>
    /// <paramref name="requestedFamily"/>: 사용자 저장값(빈값이면 default 경로).
    /// <paramref name="defaultFamily"/>: 기본 fallback.
    /// <paramref name="uiLanguage"/>: 스크립트 판정 언어(ko/en/ja — 미요청 시 ko).
    /// </summary>
    public FontResolution Resolve(string? requestedFamily, FontAxis axis, string defaultFamily, string? uiLanguage = null)
    {
        // A blank request takes the default family without reading the catalog, and produces no
        // warning.
        if (string.IsNullOrWhiteSpace(requestedFamily))
        {
            return new FontResolution(defaultFamily, FontResolutionStatus.Applied, null, "");
        }

        IReadOnlyList<InstalledFont> installed;
        try
        {
            installed = _catalog.List() ?? Array.Empty<InstalledFont>();
        }
        catch
        {
            // If the catalog throws, the user's family is kept as Applied. A lookup failure never
            // forces a fallback.
            return new FontResolution(requestedFamily, FontResolutionStatus.Applied, null, "");
        }
        if (installed.Count == 0)
        {
            /* 조회 불가(파일시스템/권한 오류) — 경고 없이 사용자 글꼴 유지(보수적). */
            return new FontResolution(requestedFamily, FontResolutionStatus.Applied, null, "");
        }

        // Checks run in a fixed order: missing, then symbol, then script (UI only), then monospace
        // (Code only). Only the first failing check is reported.
        var match = FindMatch(installed, requestedFamily);
        if (match is null)
        {
            return new FontResolution(defaultFamily, FontResolutionStatus.FallbackMissingFont,
                FontAdjustReason.UnknownFont, "Font_Reason_UnknownFont");
        }
        if (match.IsSymbolFont)
        {
            return new FontResolution(requestedFamily, FontResolutionStatus.AppliedWithWarning,
                FontAdjustReason.SymbolFont, "Font_Reason_SymbolFont");
        }
        // Only an explicit No gives a warning. Unknown passes.
        if (axis == FontAxis.Ui && ScriptJudgment(match, uiLanguage) == Tri.No)
        {
            return new FontResolution(requestedFamily, FontResolutionStatus.AppliedWithWarning,
                FontAdjustReason.MissingScriptGlyph, "Font_Reason_MissingScriptGlyph");
        }
        if (axis == FontAxis.Code && match.IsMonospaced == Tri.No)
        {
            return new FontResolution(requestedFamily, FontResolutionStatus.AppliedWithWarning,
                FontAdjustReason.NotMonospaced, "Font_Reason_NotMonospaced");
        }
        return new FontResolution(requestedFamily, FontResolutionStatus.Applied, null, "");
    }

    /// <summary>
    /// default chain 의 설치 확인된 사용자 표시명 — 미설치면 원본 chain, null 이면 빈 문자열 반환.
    /// </summary>
    public string ResolveDefaultDisplayName(string? defaultFamilyChain)
    {
        if (string.IsNullOrWhiteSpace(defaultFamilyChain))
        {
            // Null returns an empty string. A whitespace-only value is returned unchanged.
            return defaultFamilyChain ?? "";
        }
        IReadOnlyList<InstalledFont> installed;
        try
        {
            installed = _catalog.List() ?? Array.Empty<InstalledFont>();
        }
        catch
        {
            return defaultFamilyChain;
        }
        if (installed.Count == 0)
        {
            return defaultFamilyChain;
        }
        var match = FindMatch(installed, defaultFamilyChain);
        if (match is null)
        {
            return defaultFamilyChain;
        }
        // The display name is preferred. The family name is used when the display name is blank.
        return string.IsNullOrWhiteSpace(match.DisplayName) ? match.FamilyName : match.DisplayName;
    }

    /// <summary>UI 생존 스크립트 축 판정 — 언어(ko/en/ja)에 따라 Hangul/Kana/Latin 중 필수 축 선택.</summary>
    private static Tri ScriptJudgment(InstalledFont match, string? uiLanguage)
        => FontScript.Judge(match, uiLanguage);

    /// <summary>
    /// chain 순서대로 case-insensitive(FamilyName 또는 DisplayName) 일치하는 첫 후보.
    /// </summary>
    private static InstalledFont? FindMatch(IReadOnlyList<InstalledFont> installed, string requestedFamily)
    {
        // Chain order decides, not catalog order. The first chain name found anywhere in the
        // catalog wins, even if a later name appears earlier in the catalog.
        foreach (var name in FontFamilyChain.Split(requestedFamily))
        {
            foreach (var f in installed)
            {
                if (string.Equals(f.FamilyName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return f;
                }
            }
        }
        return null;
    }
}

/// <summary>스크립트 판정 헬퍼(언어별 필수 축). 미요청·ko → Hangul, en → Latin, ja → Kana.</summary>
public static class FontScript
{
    public static Tri Judge(InstalledFont font, string? uiLanguage)
    {
        // Matching is by prefix, so "en-US" checks Latin and "ja-JP" checks Kana. Anything else,
        // including an empty string, checks Hangul.
        var lang = (uiLanguage ?? "ko").Trim().ToLowerInvariant();
        if (lang.StartsWith("ja", StringComparison.Ordinal)) return font.HasKana;
        if (lang.StartsWith("en", StringComparison.Ordinal)) return font.HasLatin;
        return font.HasHangul;
    }
}

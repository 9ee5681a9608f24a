using System.Linq;

namespace MelraFen.Core.Ui;

/// <summary>
/// 글꼴 정규화 정책 — 순수 함수, UI 비의존.
/// 범위 밖이면 강한 통보 없이 기본값 보정.
/// </summary>
public static class FontPolicy
{
    public const int MinUiScalePercent = 50;
    public const int MaxUiScalePercent = 400;
    public const int DefaultUiScalePercent = 100;
    public const double MinEditorFontSizePt = 6d;
    public const double MaxEditorFontSizePt = 200d;
    public const double DefaultEditorFontSizePt = 14d;

    /// <summary>정규화 후 환산값(토큰)의 하한 pt — 기본 기준에서는 비활성(note 텍스트 9pt 보장).</summary>
    private const double TokenFloor = 9d;
    /// <summary>
    /// Each scaled token must stay within TokenFloor..TokenCeil.
    /// </summary>
    private const double TokenCeil = 200d;
    /// <summary>툴바 고정 chrome px.</summary>
    private const double ToolbarFixedChromePx = 17d;
    /// <summary>줄 높이 계수 — TextBlock 기본 상하 합 ≈33%.</summary>
    private const double LineHeightFactor = 1.33;
    private const double ToolbarHeightFloor = 40d;

    /// <summary>UI 기준 스텝 — 본체(컨트롤 스킨) 영향 토큰.</summary>
    private static readonly IReadOnlyDictionary<string, double> BaseUiSizes =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["FsUi_XXS"] = 9, ["FsUi_XS"] = 10, ["FsUi_SM"] = 11, ["FsUi_M"] = 12,
            ["FsUi_Base"] = 13, ["FsUi_L"] = 14, ["FsUi_L2"] = 15, ["FsUi_XL"] = 16,
            ["FsUi_XL2"] = 18, ["FsUi_XXXL"] = 28,
        };

    /// <summary>코드 보기 전용 토큰.</summary>
    private static readonly IReadOnlyDictionary<string, double> BaseCodeSizes =
        new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["FsCode_XS"] = 10, ["FsCode_SM"] = 11, ["FsCode_M"] = 12,
            ["FsCode_Base"] = 13, ["FsCode_L"] = 14,
        };

    // ═══ 정의 ═══

    public static FontPreferences RestoreDefaults() => new();

    // ═══ 정규화 ═══

    /* 빠진 필드 → 기본값(강한 통보 없음). 범위 밖 → 기본값으로 보정 + 보정 노트. */
    public static FontNormalization Normalize(FontPreferences? raw)
    {
        var notes = new List<FontAdjustment>();
        if (raw is null)
        {
            notes.Add(new FontAdjustment("Fonts", "(없음)", "(기본값)", FontAdjustReason.MissingSection));
            return new FontNormalization(new FontPreferences(), notes);
        }

        // Works on a copy so the caller's object is never changed. Null family names become empty
        // strings, which means the system default.
        var value = new FontPreferences
        {
            UiFontFamily = raw.UiFontFamily ?? "",
            CodeFontFamily = raw.CodeFontFamily ?? "",
            UiScalePercent = raw.UiScalePercent,
            EditorFontSizePt = raw.EditorFontSizePt,
        };

        // The range is inclusive, 50 to 400. An out-of-range value resets to 100, not to the
        // nearest bound, so 20 becomes 100, not 50.
        if (value.UiScalePercent < MinUiScalePercent || value.UiScalePercent > MaxUiScalePercent)
        {
            notes.Add(new FontAdjustment("UiScalePercent", raw.UiScalePercent.ToString(),
                DefaultUiScalePercent.ToString(), FontAdjustReason.OutOfRange));
            value.UiScalePercent = DefaultUiScalePercent;
        }
        // The NaN/Infinity check must come first. Every comparison with NaN is false, so the range
        // test below would let NaN through unchanged.
        if (double.IsNaN(value.EditorFontSizePt) || double.IsInfinity(value.EditorFontSizePt))
        {
            notes.Add(new FontAdjustment("EditorFontSizePt", raw.EditorFontSizePt.ToString(),
                DefaultEditorFontSizePt.ToString(), FontAdjustReason.NotANumber));
            value.EditorFontSizePt = DefaultEditorFontSizePt;
        }
        else if (value.EditorFontSizePt is < MinEditorFontSizePt or > MaxEditorFontSizePt)
        {
            notes.Add(new FontAdjustment("EditorFontSizePt", raw.EditorFontSizePt.ToString(),
                DefaultEditorFontSizePt.ToString(), FontAdjustReason.OutOfRange));
            value.EditorFontSizePt = DefaultEditorFontSizePt;
        }
        return new FontNormalization(value, notes);
    }

    // ═══ 토큰 계산 ═══

    /* ★ 기본 기준(scale 100)에서 글자 토큰 == 현재 스킨. */
    public static IReadOnlyDictionary<string, double> ComputeTokens(FontPreferences prefs)
    {
        // Example: scale 150 gives ratio 1.5, so FsUi_Base goes from 13 to 19.5.
        var ratio = prefs.UiScalePercent / 100.0;
        var map = new Dictionary<string, double>(StringComparer.Ordinal);

        foreach (var (key, baseValue) in BaseUiSizes)
        {
            map[key] = Clamp(baseValue * ratio);
        }
        foreach (var (key, baseValue) in BaseCodeSizes)
        {
            map[key] = Clamp(baseValue * ratio);
        }

        // 편집기 글자 크기는 독립 — 본체 배율 영향 없음 (파일보기 편집기 전용).
        map["EditorFontSize"] = prefs.EditorFontSizePt;

        /* ★ 툴바 높이 — Auto 유지 + MinHeight 연동(하한 40). */
        var stepXxs = map["FsUi_XXS"] * LineHeightFactor;   // ep 힌트 Height
        // Example at scale 100: XXS is 9 × 1.33 = 11.97 and XL is 16 × 1.33 = 21.28. That gives 17
        // + 2 × 11.97 + 21.28 = 62.22, rounded to 62.2.
        var stepXl = map["FsUi_XL"] * LineHeightFactor;     // 입력칸(경로행) Height
        map["TbHeight"] = Math.Round(Math.Max(
            ToolbarFixedChromePx + 2 * stepXxs + stepXl, ToolbarHeightFloor), 1);
        return map;
    }

    /// <summary>
    /// Rounds to 0.1 first, then clamps to 9..200. At scale 50, FsUi_XXS is 4.5 and is raised to 9.
    /// </summary>
    private static double Clamp(double raw) =>
        Math.Clamp(Math.Round(raw, 1), TokenFloor, TokenCeil);
}

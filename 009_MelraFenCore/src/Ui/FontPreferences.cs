using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelraFen.Core.Ui;

/// <summary>★ 사용자 글꼴 선호(저장 단위 — userdata/usersettings.json 의 "Fonts" 섹션).</summary>
public sealed class FontPreferences
{
    /// <summary>UI 글꼴(엔진 값의 원본 문자열). 비우면 시스템 기본.</summary>
    public string UiFontFamily { get; set; } = "";

    /// <summary>UI 배율(%). 50~400. 150 → 전체 토큰 ×1.5.</summary>
    public int UiScalePercent { get; set; } = FontPolicy.DefaultUiScalePercent;

    /// <summary>코드 글꼴. 비우면 시스템 등폭 기본.</summary>
    public string CodeFontFamily { get; set; } = "";

    /// <summary>편집기(코드) 글자 크기(pt) — 6~200, ★ 독립(배율 영향 없음).</summary>
    [JsonConverter(typeof(LenientDoubleConverter))]
    public double EditorFontSizePt { get; set; } = FontPolicy.DefaultEditorFontSizePt;
}

/// <summary>비-숫자(문자열/null) → NaN(보정 노트) — JsonException 방지, settings 의 AsDouble 대응.</summary>
public sealed class LenientDoubleConverter : JsonConverter<double>
{
    /// <summary>
    /// A number outside the double range, an unparsable string, or a token of any other kind (null,
    /// bool) becomes NaN. Normalize then replaces NaN with the default and records a note. Strings
    /// are parsed with the current culture.
    /// </summary>
    public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        try
        {
            return reader.TokenType switch
            {
                JsonTokenType.Number => reader.TryGetDouble(out var d) ? d : double.NaN,
                JsonTokenType.String => double.TryParse(reader.GetString(), out var s) ? s : double.NaN,
                _ => double.NaN,
            };
        }
        catch
        {
            return double.NaN; // 역직렬화 예외 방지(settings 규칙).
        }
    }

    public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
    {
        /* NaN/Infinity 는 JSON 표준 숫자가 아님 — 비유한 값은 합법적 기본값(0)으로 저장한다.
         * (정상 경로: NaN 은 정규화 단계에서 기본 14 로 보정되어 들어오므로 여기엔 오지 않는다.
         *  손상 캐시가 NaN 을 기록해도 예외 대신 기본값으로 복구.) */
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            // On the next load, a stored 0 is below the 6pt minimum. Normalize then resets it to
            // 14 and records an OutOfRange note.
            writer.WriteNumberValue(0);
            return;
        }
        writer.WriteNumberValue(value);
    }
}

using MelraFen.Core.Ui;

namespace MelraFen.UI.Themes;

/// <summary>
/// 판정 이유를 사용자에게 보여 줄 말로 바꾼다.
///
/// Core는 문자열을 만들지 않는다. 문자열 조립은 이 클래스 안에 모은다.
/// </summary>
public static class FontNoteText
{
    /// <summary>판정 이유에 대응하는 리소스 키.</summary>
    public static string KeyFor(FontAdjustReason reason) => reason switch
    {
        FontAdjustReason.UnknownFont => "Font_Reason_UnknownFont",
        FontAdjustReason.MissingScriptGlyph => "Font_Reason_MissingScriptGlyph",
        FontAdjustReason.NotMonospaced => "Font_Reason_NotMonospaced",
        FontAdjustReason.OutOfRange => "Font_Reason_OutOfRange",
        FontAdjustReason.NotANumber => "Font_Reason_NotANumber",
        FontAdjustReason.MissingSection => "Font_Reason_MissingSection",
        FontAdjustReason.SymbolFont => "Font_Reason_SymbolFont",
        _ => "",
    };

    /// <summary>사용자에게 보여 줄 이유인지. 빠진 절은 첫 실행의 정상 경로라 안내할 것이 없다.</summary>
    public static bool IsUserFacing(FontAdjustReason reason) => reason != FontAdjustReason.MissingSection;

    /// <summary>
    /// 안내 한 줄. 예: 「{요청값}」 글꼴을 찾지 못해 기본값으로 바꿨습니다.
    /// </summary>
    public static string Describe(FontAdjustment note)
    {
        // A reason with no mapped key yields "", which Summarize drops.
        string key = KeyFor(note.Reason);
        if (key.Length == 0)
        {
            return "";
        }

        // A null RawValue becomes "" so {0} still formats. The MissingSection text has no {0}, and
        // the extra argument is ignored.
        return L.F(key, FallbackFor(note.Reason), note.RawValue ?? "");
    }

    /// <summary>여러 안내를 한 덩어리로. 이유가 없는 항목은 건너뛴다.</summary>
    public static string Summarize(IReadOnlyList<FontAdjustment> notes)
    {
        // A null or empty list gives "".
        if (notes == null || notes.Count == 0)
        {
            return "";
        }

        List<string> lines = new();
        foreach (FontAdjustment note in notes)
        {
            // MissingSection notes never reach the user.
            if (!IsUserFacing(note.Reason))
            {
                continue;
            }

            string line = Describe(note);
            if (line.Length > 0)
            {
                lines.Add(line);
            }
        }

        // Lines are joined with "\n" and there is no trailing newline. If every note is filtered
        // out, the result is "".
        return string.Join("\n", lines);
    }

    // 리소스에 키가 없을 때 쓰는 말. {0} = 요청한 값.
    private static string FallbackFor(FontAdjustReason reason) => reason switch
    {
        FontAdjustReason.UnknownFont => "「{0}」 글꼴을 찾지 못해 기본 글꼴로 보여 드립니다. 고르신 설정은 그대로 두었으니, 이름을 다시 확인하시거나 아래 목록에서 골라 주세요.",
        FontAdjustReason.MissingScriptGlyph => "「{0}」에는 한글이 없어서 한글만 다른 글꼴로 그려집니다. 그대로 쓰셔도 되고, 한글이 든 글꼴(맑은 고딕·나눔고딕 등)을 고르면 글자 모양이 하나로 맞습니다.",
        FontAdjustReason.NotMonospaced => "「{0}」은 글자마다 폭이 달라서 SQL 세로줄이 안 맞을 수 있습니다. 그대로 쓰셔도 되고, 폭이 같은 글꼴(굴림체·D2Coding·Consolas 등)을 고르면 줄이 딱 맞습니다.",
        FontAdjustReason.SymbolFont => "「{0}」은(는) 그림 기호 글꼴이라 글자가 기호로 보일 수 있습니다. 그대로 쓰셔도 되고, 일반 글꼴을 고르면 글자가 정상으로 보입니다.",
        FontAdjustReason.OutOfRange => "「{0}」 은(는) 쓸 수 있는 범위를 벗어나서 기본값으로 되돌렸습니다.",
        FontAdjustReason.NotANumber => "「{0}」 은(는) 숫자가 아니어서 기본값으로 되돌렸습니다.",
        FontAdjustReason.MissingSection => "글꼴 설정이 아직 없어서 기본값으로 시작합니다.",
        _ => "",
    };
}

using System.Globalization;

namespace MelraFen.Core;

/// <summary>
/// Core 수준 문자열 표. Core 는 UI 리소스(<c>MelraFen.UI.Themes.L</c>)를 볼 수 없으므로,
/// 키로 찾고 없으면 키 자체를 돌려준다.
/// 화면 쪽은 같은 키로 자기 리소스를 찾아 덮어쓸 수 있다.
/// </summary>
public static class Strings
{
    private static readonly Dictionary<string, string> Table = new(StringComparer.Ordinal)
    {
        ["Cat_Review"] = "검토",
        ["PlsClean_Title"] = "특이사항 없음",
        ["PlsClean_Why"] = "PL/SQL 규칙 {0}개로 살펴봤는데 눈에 띄는 문제를 찾지 못했어요.",
        ["PlsClean_Desc"] = "PL/SQL 규칙 {0}개를 통과했어요. 분석 단계: {1}.\n{2}",
        ["PlsCleanTail"] = "FAIL 로 표시된 단계가 필요한 규칙은 건너뛰었어요 — 그 부분은 \"문제가 없다\"가 아니라 \"보지 못했다\"는 뜻이에요.",
    };

    /// <summary>키의 문자열. 표에 없으면 키.</summary>
    public static string T(string key)
        => Table.TryGetValue(key, out var text) ? text : key;

    /// <summary>키의 서식 문자열에 인자를 채운다. 서식과 인자가 맞지 않으면 서식 문자열 그대로.</summary>
    public static string Format(string key, params object?[] args)
    {
        var format = T(key);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            return format;
        }
    }
}

using System.Text.RegularExpressions;

namespace MelraFen.UI.Views;

/// <summary>
/// 접속 태그 색상 HEX 검사. "#" 뒤에 16진수 6자리(#RRGGBB) 또는 8자리(#AARRGGBB)만 받는다.
/// 통과한 값은 ColorConverter.ConvertFromString 이 예외 없이 읽는다.
/// </summary>
public static class ColorHexValidator
{
    private static readonly Regex HexPattern = new("^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$", RegexOptions.CultureInvariant);

    public static bool IsValid(string? hex) => hex is not null && HexPattern.IsMatch(hex);
}

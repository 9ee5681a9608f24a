using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelraFen.UI.Themes;

/// <summary>
/// 리소스 안의 .NET 서식 문자열에 인자를 채운다.
///
/// 예: <c>"{0}행 × {1}열 × 파일 {2}개 분할"</c> 에 <c>123, 5, 1</c> 을 채워 <c>"123행 × 5열 × 파일 1개 분할"</c>.
///
/// 서식 문자열을 리소스로 옮겨 두었기 때문에 XAML 에서 <c>StringFormat</c> 을 바로 물릴 수 없다
/// (서식이 컴파일 시점 상수여야 한다). 이 변환기가 그 자리를 메운다.
///
/// - <c>parameter</c> : 리소스 키 (예 <c>"GridInfo_RowsCols"</c>)
/// - 값들은 <c>culture</c> 로 서식에 넣는다 (숫자가 언어별로 다르게 찍힌다)
/// - 리소스가 없으면 <b>빈 문자열</b>
/// </summary>
public sealed class LocalizedFormatConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing key or missing resource gives an empty string, unlike L.F, which falls back to
        // supplied text.
        if (parameter is not string key || string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        string? format = Application.Current?.TryFindResource(key) as string;
        if (string.IsNullOrEmpty(format))
        {
            return string.Empty;
        }

        try
        {
            // The binding culture formats the numbers, so {0:N0} with 1234 gives "1,234" under
            // en-US. A null values array formats with no arguments.
            return string.Format(culture, format, values ?? []);
        }
        catch (FormatException)
        {
            // 서식과 인자 수가 맞지 않아도 창이 죽지 않게 서식 문자열 그대로 보낸다.
            return format;
        }
    }

    /// <summary>
    /// The converter is one-way only.
    /// </summary>
    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

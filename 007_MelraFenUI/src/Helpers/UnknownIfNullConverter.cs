using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelraFen.UI.Helpers;

/// <summary>
/// 값이 null/DBNull/UnsetValue일 때 지역화된 "알 수 없음" 라벨을 표시한다.
/// parameter가 형식 문자열이면 IFormattable 값을 그 형식으로 표시한다.
/// 다중 바인딩에서는 하나라도 비어 있으면 "알 수 없음", 아니면 첫 값을 표시한다.
/// </summary>
public class UnknownIfNullConverter : IValueConverter, IMultiValueConverter
{
    private static string Unknown => Themes.L.T("Common_Unknown", "알 수 없음");

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (IsUnknown(value)) return Unknown;
        // An empty parameter is ignored, and values that are not IFormattable are returned as is.
        // Example: 1234 with "N0" gives "1,234" under en-US.
        if (parameter is string fmt && fmt.Length > 0 && value is IFormattable f)
            return f.ToString(fmt, culture);
        return value;
    }


    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values is null || values.Length == 0) return Unknown;
        // One unknown value makes the whole result unknown, even when the first value is set.
        if (values.Any(IsUnknown)) return Unknown;
        // Only values[0] is displayed. The other values only gate the unknown check.
        return Convert(values[0], targetType, parameter, culture);
    }

    private static bool IsUnknown(object? v) =>
        v is null || v == DBNull.Value || v == DependencyProperty.UnsetValue;


    /// <summary>
    /// DoNothing leaves the source untouched in TwoWay bindings instead of writing the label back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;


    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => targetTypes.Select(_ => Binding.DoNothing).ToArray();
}

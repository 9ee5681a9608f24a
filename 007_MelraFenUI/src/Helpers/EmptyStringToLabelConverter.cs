using System.Globalization;
using System.Windows.Data;

namespace MelraFen.UI.Helpers;

/// <summary>
/// 결과 셀 표시용: 빈 문자열은 빈 칸 대신 라벨로 보여 NULL(별도 라벨)과 구별되게 한다.
/// null/DBNull 은 null 로 넘겨 바인딩의 TargetNullValue 가 NULL 라벨을 쓰게 한다.
/// </summary>
public class EmptyStringToLabelConverter : IValueConverter
{
    public const string EmptyLabel = "(EMPTY)";

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null || value is DBNull) return null;
        // Only a zero-length string gets the label; whitespace is a real value and stays as is.
        if (value is string s && s.Length == 0) return EmptyLabel;
        return value;
    }

    /// <summary>
    /// Result cells are read-only, so nothing is written back to the row.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

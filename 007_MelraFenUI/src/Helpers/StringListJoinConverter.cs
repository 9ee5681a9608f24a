/*
 * This one-way binding converter joins a sequence of strings with ", ". Any other value, including
 * null, becomes an empty string, and converting back throws.
 */
using System.Globalization;
using System.Windows.Data;

namespace MelraFen.UI.Helpers;

/// <summary>
/// List&lt;string&gt; → ", " 구분 문자열 변환
/// IEnumerable&lt;string&gt;이 아니면 빈 문자열
/// </summary>
public class StringListJoinConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Example: ["A","B"] gives "A, B"; an empty sequence gives "".
        if (value is IEnumerable<string> list)
            return string.Join(", ", list);
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

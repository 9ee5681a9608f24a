/*
 * Turns a colour name or code string into a SolidColorBrush for one-way bindings. Null, blank or
 * unparseable input falls back to a transparent brush, and converting back throws.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace MelraFen.UI.Helpers;

/// <summary>
/// string(색상 코드/이름) → Brush 변환 컨버터 (LOCK 모니터 등 표시용)
/// </summary>
public class StringToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string colorStr && !string.IsNullOrWhiteSpace(colorStr))
        {
            try
            {
                // ColorConverter accepts names and hex codes. A string it cannot parse throws, and
                // the catch absorbs that so the transparent fallback below applies.
                var color = (Color)ColorConverter.ConvertFromString(colorStr);
                return new SolidColorBrush(color);
            }
            catch { }
        }
        return new SolidColorBrush(Colors.Transparent);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

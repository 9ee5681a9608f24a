/*
 * Maps a string bound value to a Brush by looking it up as a resource key in the application
 * resources. It falls back to gray when the value is not a string, no application is running, or
 * the key does not resolve to a Brush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

/// <summary>SQL 토너먼트 판정(VerdictKey) → 카드 테두리 브러시 (ResourceKey 문자열). </summary>
public sealed class VerdictBrushKeyConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string key)
        {
            return Brushes.Gray;
        }

        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/*
 * Formats a bound value for display: a double becomes a percent string with at most one decimal,
 * any other non-null value its ToString text, and null a dash.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MelraFen.UI.Views;

/// <summary>값이 없으면 대시로, 실수는 백분율 문자열로 (공통칼럼 지원률 등). </summary>
public sealed class CapabilityUnavailableToDashConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is double d)
        {
            // The double is taken as already in percent, so 87.24 shows as "87.2%" and 40.0 as
            // "40%" because the # digit drops a trailing zero.
            return d.ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        return value?.ToString() ?? "-";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

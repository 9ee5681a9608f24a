/*
 * Four one-way converters map a QueryTabViewModel.ToastKind to a toast's background brush,
 * foreground brush, icon glyph string and visibility. Background and icon switch on Success, Error
 * and Warning, with a shared default for any other kind or a non-ToastKind value. Foreground
 * ignores its input, and visibility hides only None and null. None of the four converts back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using MelraFen.UI.ViewModels;

namespace MelraFen.UI.Helpers
{
    public class ToastKindToBackgroundConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is QueryTabViewModel.ToastKind kind)
            {
                // Each call allocates a new brush instead of reusing a cached one.
                return kind switch
                {
                    QueryTabViewModel.ToastKind.Success => new SolidColorBrush(System.Windows.Media.Color.FromRgb(166, 227, 161)),
                    QueryTabViewModel.ToastKind.Error => new SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 139, 168)),
                    QueryTabViewModel.ToastKind.Warning => new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 166, 35)),
                    _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 46, 66))
                };
            }
            // Non-ToastKind input, including null, gets the same fallback colour as the switch
            // default, so a toast is never left without a background.
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 46, 66));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    public class ToastKindToForegroundConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is ignored and one fixed colour is returned, so every kind shares the same
            // text colour against its own background.
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 46));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    public class ToastKindToIconConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is QueryTabViewModel.ToastKind kind)
            {
                return kind switch
                {
                    QueryTabViewModel.ToastKind.Success => "\uE73E",
                    QueryTabViewModel.ToastKind.Error => "\uE783",
                    QueryTabViewModel.ToastKind.Warning => "\uE7BA",
                    _ => "\uE946"
                };
            }
            // Unmatched kinds and non-ToastKind values share the same default glyph.
            return "\uE946";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    public class ToastKindToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other value, even a non-ToastKind object, counts as visible. For example, Error
            // gives Visible, while None or null gives Collapsed.
            bool isVisible = value is not (null or QueryTabViewModel.ToastKind.None);
            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}

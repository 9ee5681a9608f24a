using System;
using System.Globalization;
using System.Windows.Data;
using MelraFen.Core.Grid;
using MelraFen.UI.Helpers;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Controls
{
    /// <summary>
    /// 결과 셀 표시 글: NULL·빈 문자열은 라벨로, 개행·탭은 한 줄로 펴고(<see cref="CellTextFlattener"/>),
    /// 바이너리는 크기만 보인다. 원본 행 값은 바꾸지 않는다.
    /// </summary>
    public sealed class CellDisplayConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            switch (value)
            {
                case null:
                case DBNull:
                    // NullCellStyle greys out exactly this text.
                    return ResultColumnDecorator.NullLabel;
                case string s:
                    return s.Length == 0 ? EmptyStringToLabelConverter.EmptyLabel : CellTextFlattener.Flatten(s);
                case byte[] bytes:
                    return L.F("Grid_Cell_Binary", "(BLOB {0:N0}바이트)", bytes.Length);
                case IFormattable f:
                    return f.ToString(null, culture);
                default:
                    return value.ToString() ?? string.Empty;
            }
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>셀 값에 개행·탭이 있는지 — 표시 글에서는 ↵ 로 펴져 보이지 않는 사실을 셀에 남긴다.</summary>
    public sealed class HasLineBreakConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is string s && CellTextFlattener.HasLineBreak(s);

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>
    /// 셀에 다 보이지 않는 값인지 — 표시 상한(<see cref="CellTextFlattener.MaxDisplayChars"/>)을 넘는 글이나
    /// 크기만 보이는 바이너리.
    /// </summary>
    public sealed class LargeValueConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value switch
            {
                string s => s.Length > CellTextFlattener.MaxDisplayChars,
                byte[] => true,
                _ => false,
            };

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>
    /// 셀 툴팁: 표시 글이 원문과 다를 때(개행이 펴졌거나 상한에서 잘렸을 때)만 원문을 보여 준다.
    /// 아주 긴 값은 앞부분만 — 전체는 셀 상세보기에서 본다. 그 밖의 셀은 툴팁이 없다(null).
    /// </summary>
    public sealed class CellTooltipConverter : IValueConverter
    {
        /// <summary>툴팁에 담는 최대 글자 수.</summary>
        public const int MaxTooltipChars = 4000;

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not string s) return null;
            if (!CellTextFlattener.HasLineBreak(s) && s.Length <= CellTextFlattener.MaxDisplayChars) return null;
            if (s.Length <= MaxTooltipChars) return s;
            return s[..MaxTooltipChars] + Environment.NewLine
                   + L.F("Grid_Cell_TooltipMore", "… (전체 {0:N0}자 — 셀 상세보기로 보세요)", s.Length);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}

using System.Windows;

namespace MelraFen.UI.Controls
{
    /// <summary>
    /// 셀 절단 감지용 부착 속성. <see cref="EllipsisTextColumn"/>이 만든 TextBlock 요소에 바인딩으로 부착된다.
    /// </summary>
    public static class CellTruncationInfo
    {
        /// <summary>셀 값에 줄바꿈이 있는지 여부.</summary>
        public static readonly DependencyProperty HasLineBreakProperty = DependencyProperty.RegisterAttached(
            "HasLineBreak", typeof(bool), typeof(CellTruncationInfo), new PropertyMetadata(false));

        /// <summary>셀 값이 큰 값인지 여부.</summary>
        public static readonly DependencyProperty IsLargeValueProperty = DependencyProperty.RegisterAttached(
            "IsLargeValue", typeof(bool), typeof(CellTruncationInfo), new PropertyMetadata(false));

        /// <summary>
        /// These accessors follow the WPF Get/Set naming that XAML and bindings need to find the
        /// attached properties.
        /// </summary>
        public static bool GetHasLineBreak(DependencyObject obj) => (bool)obj.GetValue(HasLineBreakProperty);

        public static void SetHasLineBreak(DependencyObject obj, bool value) => obj.SetValue(HasLineBreakProperty, value);

        /// <summary>
        /// Both flags default to false, so an element that was never bound reads as short
        /// single-line text.
        /// </summary>
        public static bool GetIsLargeValue(DependencyObject obj) => (bool)obj.GetValue(IsLargeValueProperty);

        public static void SetIsLargeValue(DependencyObject obj, bool value) => obj.SetValue(IsLargeValueProperty, value);
    }
}

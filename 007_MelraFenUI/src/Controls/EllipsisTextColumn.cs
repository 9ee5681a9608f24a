using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MelraFen.UI.Helpers;

namespace MelraFen.UI.Controls
{
    /// <summary>
    /// 말줄임표 텍스트 셀 컬럼. TextBlock 요소를 만들 때 컬럼의 바인딩 경로와 ElementStyle을 그대로 설정하고,
    /// 표시 텍스트·줄바꿈 여부·큰 값 여부·툴팁을 각각 컨버터 바인딩으로 붙인다.
    /// </summary>
    public class EllipsisTextColumn : DataGridTextColumn
    {
        private static readonly CellDisplayConverter DisplayConverter = new();
        private static readonly HasLineBreakConverter HasLineBreakConverterInstance = new();
        private static readonly CellTooltipConverter TooltipConverter = new();
        private static readonly LargeValueConverter LargeValueConverterInstance = new();

        /// <summary>
        /// 셀 요소 생성: ElementStyle을 적용한 TextBlock에 컬럼 바인딩 경로로 표시·부착 속성·툴팁 바인딩을 건다.
        /// </summary>
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            // A column whose binding is not a plain Binding gets an empty path, so every converter
            // receives the row item itself.
            var path = (Binding as Binding)?.Path?.Path ?? string.Empty;

            var textBlock = new TextBlock();
            if (ElementStyle != null)
                textBlock.Style = ElementStyle;
            textBlock.SetBinding(TextBlock.TextProperty, new Binding(path)
            {
                Mode = BindingMode.OneWay,
                Converter = DisplayConverter,
                // 표시 문자열이 바뀔 때마다 절단 감지기(TextTrimmingDetector)가 알림을 받도록 한다.
                NotifyOnTargetUpdated = true,
            });
            // Line-break, large-value and tooltip each bind the same path separately, so each
            // converter sees the raw value rather than the shortened display text.
            textBlock.SetBinding(CellTruncationInfo.HasLineBreakProperty, new Binding(path)
            {
                Mode = BindingMode.OneWay,
                Converter = HasLineBreakConverterInstance,
            });
            textBlock.SetBinding(CellTruncationInfo.IsLargeValueProperty, new Binding(path)
            {
                Mode = BindingMode.OneWay,
                Converter = LargeValueConverterInstance,
            });
            textBlock.SetBinding(FrameworkElement.ToolTipProperty, new Binding(path)
            {
                Mode = BindingMode.OneWay,
                Converter = TooltipConverter,
            });
            // Watching is turned on only after the text binding exists, so the detector sees the
            // first target update.
            TextTrimmingDetector.SetWatch(textBlock, true);
            return textBlock;
        }
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MelraFen.UI.Helpers;

/// <summary>
/// TextBlock 잘림(trim) 여부를 계산해 알려 주는 attached property (P212)
/// </summary>
/// <remarks>
/// <para>문제: 값이 길어지면 TextBlock이 잘리는데, 전체가 안 보이면 툴팁(ToolTip)으로 보여 주고
/// 싶다. 그러려면 "지금 잘렸나?"를 알아야 하는데 WPF에는 이를 직접 알려 주는 프로퍼티가 없어,
/// 직접 측정해 그 값을 노출한다.</para>
/// <para>계산 방식: TextBlock의 텍스트·서체·크기와 실제 폭(ActualWidth, 가로 패딩 제외)으로
/// <see cref="FormattedText"/>를 만들어 WidthIncludingTrailingWhitespace(후행 공백 포함 실제 폭)가
/// 가용 폭보다 크면 잘린 것으로 본다. 툴팁 부착은 IsTrimmed에 바인딩한 스타일 쪽이 맡는다.</para>
/// <para>호출 방식: UI 스레드에서 바로 계산한다.
/// <see cref="WatchProperty"/>를 켜면 SizeChanged·Loaded·TargetUpdated 때마다 자동 재계산한다.</para>
/// <para>사용 예시(XAML): IsTrimmed를 DataTrigger로 받아 ToolTip을 설정:
/// &lt;TextBlock local:TextTrimmingDetector.Watch="True" Text="{Binding Excerpt}"&gt;
///   &lt;TextBlock.Style&gt;&lt;Style TargetType="{x:Type TextBlock}"&gt;
///     &lt;Style.Triggers&gt;&lt;DataTrigger Binding="{Binding
///       RelativeSource={RelativeSource Self}, Path=(local:TextTrimmingDetector.IsTrimmed)}" Value="True"&gt;
///       &lt;Setter Property="ToolTip" Value="{Binding Text, RelativeSource={RelativeSource Self}}"/&gt;
///     &lt;/DataTrigger&gt;&lt;/Style.Triggers&gt;&lt;/Style&gt;&lt;/TextBlock.Style&gt;
/// &lt;/TextBlock&gt;</para>
/// <para>한계/주의: 측정값이라 서체·DPI가 다른 환경에서 1px 오차가 날 수 있다.
/// 줄바꿈되는 TextBlock에는 잘림 개념이 달라 적합하지 않다.</para>
/// </remarks>
public static class TextTrimmingDetector
{
    public static readonly DependencyProperty IsTrimmedProperty =
        DependencyProperty.RegisterAttached("IsTrimmed", typeof(bool), typeof(TextTrimmingDetector),
            new PropertyMetadata(false));

    /// <summary>현재 잘림 여부 — TextBlock 자신을 기준으로(RelativeSource Self) 바인딩해서 쓴다.</summary>
    public static bool GetIsTrimmed(DependencyObject obj) => (bool)obj.GetValue(IsTrimmedProperty);
    /// <summary>
    /// Only this class calls the setter. XAML is expected to read or bind IsTrimmed, not set it.
    /// </summary>
    private static void SetIsTrimmed(DependencyObject obj, bool value) => obj.SetValue(IsTrimmedProperty, value);

    public static readonly DependencyProperty WatchProperty =
        DependencyProperty.RegisterAttached("Watch", typeof(bool), typeof(TextTrimmingDetector),
            new PropertyMetadata(false, OnWatchChanged));

    public static bool GetWatch(DependencyObject obj) => (bool)obj.GetValue(WatchProperty);
    public static void SetWatch(DependencyObject obj, bool value) => obj.SetValue(WatchProperty, value);

    private static void OnWatchChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only TextBlock is handled. On other elements, Watch is ignored without notice.
        if (d is not TextBlock tb) return;
        if ((bool)e.NewValue)
        {
            // WPF raises this callback only on an actual value change, so setting True twice does
            // not subscribe twice. The handlers are static, so no instance is kept alive by them.
            tb.SizeChanged += OnSizeChanged;
            tb.Loaded += OnLoaded;
            // TargetUpdated is raised only for bindings with NotifyOnTargetUpdated=True.
            // Otherwise, recalculation happens only on SizeChanged and Loaded.
            tb.TargetUpdated += OnTargetUpdated;   // 바인딩된 Text가 나중에 채워질 때도 재계산
        }
        else
        {
            tb.SizeChanged -= OnSizeChanged;
            tb.Loaded -= OnLoaded;
            tb.TargetUpdated -= OnTargetUpdated;
        }
    }

    private static void OnSizeChanged(object s, SizeChangedEventArgs e) => Recalculate((TextBlock)s);
    private static void OnLoaded(object s, RoutedEventArgs e) => Recalculate((TextBlock)s);
    /// <summary>
    /// The sender is nullable here, hence the type check instead of a cast.
    /// </summary>
    private static void OnTargetUpdated(object? s, DataTransferEventArgs e)
    {
        if (s is TextBlock tb) Recalculate(tb);
    }

    private static void Recalculate(TextBlock tb)
    {
        // 잘림 여부만 계산해서 저장 — 툴팁 부착은 DataTrigger가 IsTrimmed(True)일 때 한다
        SetIsTrimmed(tb, Measure(tb));
    }

    /// <summary>텍스트가 렌더 폭을 넘는지 측정</summary>
    private static bool Measure(TextBlock tb)
    {
        if (string.IsNullOrEmpty(tb.Text)) return false;
        // Example: an ActualWidth of 120 with 4 + 4 horizontal padding leaves 112 available.
        var availWidth = tb.ActualWidth - tb.Padding.Left - tb.Padding.Right;
        if (availWidth <= 0) return false;   // 보이지 않는 상태 — 다음 SizeChanged에서 재평가
        var typeface = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);
        // PixelsPerDip keeps the measured width in the same DIP units as ActualWidth at display
        // scales such as 150%.
        double dpi = VisualTreeHelper.GetDpi(tb).PixelsPerDip;
        var ft = new FormattedText(
            tb.Text, System.Globalization.CultureInfo.CurrentCulture, tb.FlowDirection,
            typeface, tb.FontSize, tb.Foreground ?? Brushes.Black, dpi);
        // Trailing spaces count toward the width, so text padded with spaces can report as
        // trimmed.
        return ft.WidthIncludingTrailingWhitespace > availWidth;
    }
}

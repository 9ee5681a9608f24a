using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Controls;

/// <summary>
/// 쿼리 결과 DataGrid에 보이는 행 번호(1열 시각 오프셋, 스크롤과 무관하게 1부터) 표시 부착
/// 동작. 행 헤더만 설정하는 표시 계층이다.
/// 표시 전용이며 원본 데이터·행 인덱스는 변형하지 않는다.
/// </summary>
public static class ResultRowNumberBehavior
{
    public static readonly DependencyProperty ShowRowNumbersProperty =
        DependencyProperty.RegisterAttached(
            "ShowRowNumbers",
            typeof(bool),
            typeof(ResultRowNumberBehavior),
            new PropertyMetadata(false, OnShowRowNumbersChanged));

    // 폰트 변경/아이템소스 변경 핸들러를 "부착된 그리드"별로 보관한다.
    private static readonly ConditionalWeakTable<DataGrid, EventHandler> FontsChangedHandlers = new();
    private static readonly ConditionalWeakTable<DataGrid, NotifyCollectionChangedEventHandler> ItemsChangedHandlers = new();

    public static bool GetShowRowNumbers(DependencyObject o) => (bool)o.GetValue(ShowRowNumbersProperty);

    public static void SetShowRowNumbers(DependencyObject o, bool value) => o.SetValue(ShowRowNumbersProperty, value);

    // ---------------------------------------------- 포맷 유틸 (UI 없이 테스트 가능)

    /// <summary>
    /// 1 기반 행 번호를 문화권과 무관한 문자열로 변환한다.
    /// </summary>
    public static string Format(int oneBased) => oneBased.ToString(CultureInfo.InvariantCulture);

    // ------------------------------------------------------------- 부착/해제

    private static void OnShowRowNumbersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid) return;

        // 기존 구독을 끊어 중복 등록을 방지한다(재부착 시 누수/이중 렌더 방지).
        grid.LoadingRow -= OnLoadingRow;
        grid.Loaded -= OnGridLoaded;
        grid.Unloaded -= OnGridUnloaded;
        UnhookItemsChanged(grid);
        // MakeFontsChangedHandler with remove: true hands back the same delegate that was added
        // for this grid, so the unsubscribe matches the subscription and the cache entry is
        // cleared.
        FontManager.FontsChanged -= MakeFontsChangedHandler(grid, remove: true);

        if (e.NewValue is bool on && on)
        {
            grid.LoadingRow += OnLoadingRow;
            grid.Loaded += OnGridLoaded;
            grid.Unloaded += OnGridUnloaded;
            HookItemsChanged(grid);
            FontManager.FontsChanged += MakeFontsChangedHandler(grid, remove: false);
            SyncWidth(grid);
        }
        else
        {
            // Clearing the width back to NaN lets WPF size the row header automatically once
            // numbering is switched off.
            grid.RowHeaderWidth = double.NaN; // Auto
        }
    }

    // 해당 그리드 전용 FontsChanged 핸들러를 조회/재사용한다(그리드별 1개 유지).
    private static EventHandler MakeFontsChangedHandler(DataGrid grid, bool remove)
    {
        if (FontsChangedHandlers.TryGetValue(grid, out var existing))
        {
            if (remove) FontsChangedHandlers.Remove(grid);
            return existing;
        }
        // When no handler is cached there is nothing subscribed, so a no-op delegate makes the -=
        // harmless.
        if (remove) return (_, _) => { };
        EventHandler handler = (_, _) =>
        {
            SyncWidth(grid);
            RenumberRealized(grid);
        };
        FontsChangedHandlers.Add(grid, handler);
        return handler;
    }

    // 항목 컬렉션 변경(실행/필터/정렬)마다 보이는 행 번호를 다시 매긴다.
    private static void HookItemsChanged(DataGrid grid)
    {
        if (grid.Items is not INotifyCollectionChanged incc) return;

        // Renumbering is posted at Background priority so that rows realized by the collection
        // change already exist in the presenter when it runs.
        NotifyCollectionChangedEventHandler handler = (_, _) =>
            grid.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                SyncWidth(grid);
                RenumberRealized(grid);
            });
        incc.CollectionChanged += handler;

        // Remove before Add because ConditionalWeakTable.Add throws if the key is already present.
        ItemsChangedHandlers.Remove(grid);
        ItemsChangedHandlers.Add(grid, handler);
    }

    private static void UnhookItemsChanged(DataGrid grid)
    {
        if (grid.Items is INotifyCollectionChanged incc
            && ItemsChangedHandlers.TryGetValue(grid, out var handler))
        {
            incc.CollectionChanged -= handler;
        }

        ItemsChangedHandlers.Remove(grid);
    }

    private static void OnGridLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        // Removing before adding keeps a single FontsChanged subscription per grid, even when the
        // grid is loaded more than once.
        FontManager.FontsChanged -= MakeFontsChangedHandler(grid, remove: true);
        FontManager.FontsChanged += MakeFontsChangedHandler(grid, remove: false);
        SyncWidth(grid);
        RenumberRealized(grid);
    }

    // Unloaded 시점에도 FontManager 핸들러를 해제하는 대칭 구간.
    private static void OnGridUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        // FontManager.FontsChanged is static, so its subscription holds the grid until it is
        // removed here; Loaded adds it again.
        FontManager.FontsChanged -= MakeFontsChangedHandler(grid, remove: true);
    }

    private static void OnLoadingRow(object sender, DataGridRowEventArgs e) => Apply(e.Row);

    private static void Apply(DataGridRow row)
    {
        var index = row.GetIndex();
        // GetIndex returns -1 for a row that is not bound to an item, so that row gets an empty
        // header. Otherwise index 0 is shown as "1".
        row.Header = index < 0 ? string.Empty : Format(index + 1);
    }

    private static void RenumberRealized(DataGrid grid)
    {
        var presenter = FindVisualChild<DataGridRowsPresenter>(grid);
        if (presenter is null) return;

        var count = VisualTreeHelper.GetChildrenCount(presenter);
        for (var i = 0; i < count; i++)
        {
            // Only rows that are realized are visible children, so virtualized rows get their
            // numbers later through LoadingRow.
            if (VisualTreeHelper.GetChild(presenter, i) is DataGridRow row) Apply(row);
        }
    }

    /// <summary>
    /// Depth-first search that returns the first match, or null if there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;

            var nested = FindVisualChild<T>(child);
            if (nested is not null) return nested;
        }

        return default;
    }

    // 행 번호 열 폭을 숫자 너비로 계산한다. 폰트는 코드 폰트(CodeFontFamily,
    // FsCode_M)를 사용해 실제 표시와 측정을 일치시킨다. '0'~'9' 중 가장 넓은 숫자 폭에
    // 행 수의 자릿수를 곱하고, 헤더 여백(기본 10) + 좌우 테두리(기본 1)
    // + 여유(6)를 더한다. Row의 MinHeight는 건드리지 않는다(높이 그대로).
    private static void SyncWidth(DataGrid grid)
    {
        try
        {
            var rowCount = grid.Items.Count;
            // An empty grid still reserves room for one digit, so the width never falls to padding
            // alone.
            var rowCountSafe = rowCount <= 0 ? 1 : rowCount;

            // 최대 숫자 길이: 행 수 문자열 길이
            var maxDigits = rowCountSafe.ToString(CultureInfo.InvariantCulture).Length;

            var fontFamily = grid.TryFindResource("CodeFontFamily") as FontFamily
                             ?? grid.FontFamily;
            var size = grid.TryFindResource("FsCode_M") is double d ? d : grid.FontSize;

            // 한 자리 측정의 최대 실폭 (가장 넓은 숫자 기준)
            var maxCharWidth = 0d;
            var typeface = new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

            // The widest digit is measured because proportional fonts give digits different
            // widths. This gives an upper bound for any number with maxDigits digits.
            for (var ch = '0'; ch <= '9'; ch++)
            {
                var ft = new FormattedText(
                    ch.ToString(CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    size,
                    System.Windows.Media.Brushes.Black,
                    VisualTreeHelper.GetDpi(grid).PixelsPerDip);
                if (ft.WidthIncludingTrailingWhitespace > maxCharWidth)
                {
                    maxCharWidth = ft.WidthIncludingTrailingWhitespace;
                }
            }

            // 헤더 여백: Left + Right; 테두리 두께와 여유
            var paddingH = 10d;
            var borderH = 1d;
            var extra = 6d;
            // Padding and BorderThickness are read only from setters declared directly on the
            // style. BasedOn styles and triggers are not read, so they keep the defaults.
            if (grid.TryFindResource("ResultRowNumberHeader") is Style style)
            {
                foreach (var setter in style.Setters)
                {
                    if (setter is Setter { Property.Name: "Padding", Value: Thickness pad })
                    {
                        paddingH = pad.Left + pad.Right;
                    }
                    else if (setter is Setter { Property.Name: "BorderThickness", Value: Thickness border })
                    {
                        borderH = border.Left + border.Right;
                    }
                }
            }

            // Worked example: 1234 rows at a widest digit of 7.2 gives 4 × 7.2 + 10 + 1 + 6 =
            // 45.8, rounded up to 46.
            var computed = (maxCharWidth * maxDigits) + paddingH + borderH + extra;
            // The width is recomputed on attach, load, font change and item changes, so the
            // column follows the current row count.
            grid.RowHeaderWidth = Math.Ceiling(computed);
        }
        catch
        {
            // 측정 실패 시 기존 폭 유지
        }
    }
}

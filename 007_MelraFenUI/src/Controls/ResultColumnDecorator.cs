using System;
using System.Data;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using MelraFen.UI.Helpers;

namespace MelraFen.UI.Controls
{
    /// <summary>
    /// 결과 그리드 자동 생성 컬럼 장식. 리소스 조회는 호출부가 람다로 넘기고,
    /// 숫자 셀 스타일 허용 여부도 호출부가 정한다.
    /// </summary>
    public static class ResultColumnDecorator
    {
        /// <summary>
        /// Shown for null values through TargetNullValue; empty strings go through
        /// EmptyStringToLabelConverter instead.
        /// </summary>
        public const string NullLabel = "(NULL)";
        /// <summary>
        /// Width cap for every decorated text column; a gripper drag lifts it.
        /// </summary>
        public const double MaxAutoWidth = 150;

        /// <summary>
        /// Only these six exact types count; byte, ushort, uint, ulong and nullable forms such as
        /// int? are treated as non-numeric.
        /// </summary>
        public static bool IsNumericType(Type t)
            => t == typeof(int) || t == typeof(long) || t == typeof(double) || t == typeof(decimal)
               || t == typeof(float) || t == typeof(short);

        /// <summary>
        /// 텍스트 열을 <see cref="EllipsisTextColumn"/>으로 바꿔 장식하고 <see cref="DataGridAutoGeneratingColumnEventArgs.Column"/>을 교체한다.
        /// allowNumericStyle=false면 숫자 열에도 일반 셀 스타일을 쓴다. MaxWidth는 열 타입과 무관하게 항상 설정한다.
        /// </summary>
        public static DataGridColumn Decorate(DataGridAutoGeneratingColumnEventArgs e, Func<string, object?> findResource,
            bool allowNumericStyle = true)
        {
            if(e is null)
                throw new ArgumentNullException(nameof(e));
            if(findResource is null)
                throw new ArgumentNullException(nameof(findResource));

            // Non-text generated columns such as check boxes come back unchanged, with no styling
            // and no width cap.
            if(e.Column is not DataGridTextColumn)
                return e.Column;

            // Only the header and the property path carry over from the generated column; its
            // other settings are dropped.
            var column = new EllipsisTextColumn
            {
                Header = e.Column.Header,
                Binding = new Binding(e.PropertyName) { TargetNullValue = NullLabel, Converter = new EmptyStringToLabelConverter() },
            };
            // Example: a decimal column with allowNumericStyle true gets NumericCellStyle and no
            // lens cell style or minimum width. A string column, or a decimal with
            // allowNumericStyle false, gets NullCellStyle, ResultLensCell and MinWidth 60.
            var typed = allowNumericStyle && IsNumericType(e.PropertyType);
            // A missing resource leaves the style unset instead of failing, because the cast
            // yields null.
            var style = findResource(typed ? "NumericCellStyle" : "NullCellStyle") as Style;
            if(style != null)
                column.ElementStyle = style;
            if(!typed)
            {
                var cellStyle = findResource("ResultLensCell") as Style;
                if(cellStyle != null)
                    column.CellStyle = cellStyle;
                column.MinWidth = 60;
            }
            column.MaxWidth = MaxAutoWidth;
            // 헤더의 밑줄(_)이 니모닉으로 해석되지 않게 하는 헤더 스타일.
            var headerStyle = findResource("ResultHeaderNoMnemonic") as Style;
            if(headerStyle != null)
                column.HeaderStyle = headerStyle;
            // Assigning e.Column makes the DataGrid insert this column in place of the generated
            // one.
            e.Column = column;
            return column;
        }
    }

    /// <summary>
    /// Attached properties that turn a DataGrid into a decorated result grid and let column widths
    /// escape the automatic cap.
    /// </summary>
    public static class ResultGridBehavior
    {
        public static readonly DependencyProperty DecorateProperty = DependencyProperty.RegisterAttached(
            "Decorate", typeof(bool), typeof(ResultGridBehavior), new PropertyMetadata(false, OnDecorateChanged));

        /// <summary>
        /// Read from the grid each time a column is generated, so changing it only affects columns
        /// generated afterwards.
        /// </summary>
        public static readonly DependencyProperty NumericStyleProperty = DependencyProperty.RegisterAttached(
            "NumericStyle", typeof(bool), typeof(ResultGridBehavior), new PropertyMetadata(true));

        /// <summary>
        /// Set on the column object, not on the grid, once its gripper has been dragged.
        /// </summary>
        public static readonly DependencyProperty UserSizedProperty = DependencyProperty.RegisterAttached(
            "UserSized", typeof(bool), typeof(ResultGridBehavior), new PropertyMetadata(false));

        /// <summary>
        /// Decorate hooks the same drag handler, but setting this property to false removes it even
        /// from a decorated grid.
        /// </summary>
        public static readonly DependencyProperty ReleaseWidthCapOnDragProperty = DependencyProperty.RegisterAttached(
            "ReleaseWidthCapOnDrag", typeof(bool), typeof(ResultGridBehavior), new PropertyMetadata(false, OnReleaseWidthCapOnDragChanged));

        /// <summary>
        /// 결과 그리드들이 공유하는 컨텍스트 메뉴. 설정돼 있으면 장식되는 그리드마다 이 메뉴를 건다.
        /// </summary>
        public static ContextMenu? SharedContextMenu { get; set; }

        /// <summary>장식된 그리드의 컨텍스트 메뉴가 열릴 때 발생한다.</summary>
        public static event ContextMenuEventHandler? SharedMenuOpening;

        /// <summary>Decorate: 자동 생성 열 장식과 그리드 기본 설정을 붙인다.</summary>
        public static bool GetDecorate(DependencyObject o) => (bool)o.GetValue(DecorateProperty);
        public static void SetDecorate(DependencyObject o, bool value) => o.SetValue(DecorateProperty, value);

        /// <summary>숫자 열에 숫자 셀 스타일을 쓸지 여부(기본 true).</summary>
        public static bool GetNumericStyle(DependencyObject o) => (bool)o.GetValue(NumericStyleProperty);
        public static void SetNumericStyle(DependencyObject o, bool value) => o.SetValue(NumericStyleProperty, value);

        /// <summary>사용자가 열 폭 그립을 끌었는지 표시.</summary>
        public static bool GetUserSized(DependencyObject o) => (bool)o.GetValue(UserSizedProperty);
        public static void SetUserSized(DependencyObject o, bool value) => o.SetValue(UserSizedProperty, value);

        /// <summary>그립 드래그 시 열 MaxWidth 해제.</summary>
        public static bool GetReleaseWidthCapOnDrag(DependencyObject o) => (bool)o.GetValue(ReleaseWidthCapOnDragProperty);
        public static void SetReleaseWidthCapOnDrag(DependencyObject o, bool value) => o.SetValue(ReleaseWidthCapOnDragProperty, value);

        private static void OnReleaseWidthCapOnDragChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if(d is not DataGrid grid)
                return;
            // Removing first keeps a single handler when the value is set repeatedly; removing an
            // unattached handler has no effect.
            grid.RemoveHandler(Thumb.DragStartedEvent, (System.Windows.Controls.Primitives.DragStartedEventHandler)OnGripperDragStarted);
            if(e.NewValue is bool on && on)
                grid.AddHandler(Thumb.DragStartedEvent, (System.Windows.Controls.Primitives.DragStartedEventHandler)OnGripperDragStarted, handledEventsToo: true);
        }

        private static void OnDecorateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if(d is not DataGrid grid)
                return;
            if(e.NewValue is bool on && on)
            {
                // Each unsubscribe before subscribe keeps a grid from getting duplicate handlers
                // when Decorate is set to true more than once.
                grid.AutoGeneratingColumn -= OnAutoGeneratingColumn;
                grid.AutoGeneratingColumn += OnAutoGeneratingColumn;
                // Settings are applied now and again on every Loaded, so a SharedContextMenu
                // assigned after decoration still reaches the grid.
                Apply(grid);
                grid.Loaded -= OnGridLoaded;
                grid.Loaded += OnGridLoaded;
                grid.ContextMenuOpening -= OnContextMenuOpening;
                grid.ContextMenuOpening += OnContextMenuOpening;
                grid.RemoveHandler(Thumb.DragStartedEvent, (System.Windows.Controls.Primitives.DragStartedEventHandler)OnGripperDragStarted);
                grid.AddHandler(Thumb.DragStartedEvent, (System.Windows.Controls.Primitives.DragStartedEventHandler)OnGripperDragStarted, handledEventsToo: true);
            }
            else
            {
                grid.AutoGeneratingColumn -= OnAutoGeneratingColumn;
                grid.Loaded -= OnGridLoaded;
                grid.ContextMenuOpening -= OnContextMenuOpening;
                grid.RemoveHandler(Thumb.DragStartedEvent, (System.Windows.Controls.Primitives.DragStartedEventHandler)OnGripperDragStarted);
            }
        }

        /// <summary>열 헤더의 그립을 끌기 시작하면 그 열의 MaxWidth 천장을 풀고 사용자 조정 열로 표시한다.</summary>
        private static void OnGripperDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            // OriginalSource is the dragged Thumb. Thumbs outside a column header, such as scroll
            // bar thumbs, find no header and are ignored.
            var header = FindAncestor<DataGridColumnHeader>(e.OriginalSource as DependencyObject);
            var column = header?.Column;
            if(column == null)
                return;
            // Positive infinity removes the width cap entirely for this column.
            column.MaxWidth = double.PositiveInfinity;
            SetUserSized(column, true);
        }

        /// <summary>
        /// Starts from the node itself and walks visual parents; a null start or reaching the root
        /// returns null.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
        {
            for(; node != null; node = VisualTreeHelper.GetParent(node))
            {
                if(node is T match)
                    return match;
            }
            return null;
        }

        private static void OnGridLoaded(object sender, RoutedEventArgs e)
        {
            if(sender is DataGrid grid)
                Apply(grid);
        }

        private static void Apply(DataGrid grid)
        {
            // Selection works per cell and by row header, and copying leaves out the header row.
            grid.SelectionUnit = DataGridSelectionUnit.CellOrRowHeader;
            grid.SelectionMode = DataGridSelectionMode.Extended;
            grid.ClipboardCopyMode = DataGridClipboardCopyMode.ExcludeHeader;
            // 호출자가 명시한 값을 존중해 미설정일 때만 적용.
            if(grid.ReadLocalValue(DataGrid.CanUserSortColumnsProperty) == DependencyProperty.UnsetValue)
                grid.CanUserSortColumns = true;
            // A shared menu replaces any menu the grid already had; the reference check skips
            // reassigning the same instance.
            if(SharedContextMenu != null && !ReferenceEquals(grid.ContextMenu, SharedContextMenu))
                grid.ContextMenu = SharedContextMenu;
        }

        /// <summary>
        /// Forwarded with the grid as sender, so subscribers can tell which grid opened the menu.
        /// </summary>
        private static void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
            => SharedMenuOpening?.Invoke(sender, e);

        private static void OnAutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            var host = sender as FrameworkElement;
            // Resources are resolved from the grid outward, so grid-level overrides win. A null
            // host allows numeric styling.
            ResultColumnDecorator.Decorate(e, key => host?.TryFindResource(key), allowNumericStyle: host == null || GetNumericStyle(host));
        }
    }
}

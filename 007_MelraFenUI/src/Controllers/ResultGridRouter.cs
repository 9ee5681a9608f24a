using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelraFen.UI.Controllers;

/// <summary>
/// 		뷰가 DataGrid 인스턴스별로 ResultGridController 를 보장하는 얇은 경로.
/// </summary>
/// <remarks>
/// 		같은 grid 가 다시 오면 기존 컨트롤러를 주고, 처음인 grid 는 팩토리로 만들어 기억한다.
/// </remarks>
public sealed class ResultGridRouter
{
    private readonly Func<DataGrid, ResultGridController> _factory;
    /// <summary>
    /// ConditionalWeakTable holds grids weakly, so a grid that is no longer referenced drops its
    /// controller without explicit removal.
    /// </summary>
    private readonly ConditionalWeakTable<DataGrid, ResultGridController> _map = new();

    public ResultGridRouter(Func<DataGrid, ResultGridController> factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    public void Register(DataGrid grid, ResultGridController controller)
    {
        if (grid == null) throw new ArgumentNullException(nameof(grid));
        if (controller == null) throw new ArgumentNullException(nameof(controller));
        // Remove before Add because Add throws when the key already exists; this lets Register
        // replace an earlier controller.
        _map.Remove(grid);
        _map.Add(grid, controller);
    }

    /// <summary>
    /// 		grid 의 컨트롤러 — 없으면 팩토리로 만들어 잇는다.
    /// </summary>
    public ResultGridController? For(DataGrid? grid)
    {
        if (grid == null) return null;
        if (_map.TryGetValue(grid, out var existing))
        {
            return existing;
        }
        // The factory runs only on the first request per grid; later calls reuse that instance.
        var created = _factory(grid);
        _map.Add(grid, created);
        return created;
    }

    /// <summary>
    /// 		메뉴 항목에서 위로 올라가 ContextMenu 를 찾고, 그 PlacementTarget 인 DataGrid 를 돌려줘요.
    /// </summary>
    public static DataGrid? GridFromMenu(object? sender)
    {
        DependencyObject? node = sender as DependencyObject;
        while (node != null && node is not ContextMenu)
        {
            // 논리 트리 우선, 부모가 없으면 비주얼 트리.
            node = LogicalTreeHelper.GetParent(node)
                ?? (node is Visual v ? VisualTreeHelper.GetParent(v) : null);
        }
        // Null when the menu opened over something other than a DataGrid.
        return (node as ContextMenu)?.PlacementTarget as DataGrid;
    }
}

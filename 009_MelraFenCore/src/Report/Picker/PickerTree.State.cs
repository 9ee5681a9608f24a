/*
 * Derives what the picker shows for each row (check counts, tri-state box, load state, failure
 * reason and visible children) without changing any state. While a search is active, counts and
 * children come from the search snapshot rather than the tree's own tallies. Outside a search,
 * category rows read their own loaded list, schema rows add up their visible categories, and group
 * rows sum per-type slots for the enabled kinds. Those slots are indexed by the object type's
 * integer value, so TypeSlots is the largest enum value plus one.
 */
using MelraFen.Abstractions;
using MelraFen.Abstractions.ObjectCatalog;
using MelraFen.Core.Diagnostics;

namespace MelraFen.Core.Report.Picker;



// PickerTree.cs의 상태 부분.

public sealed partial class PickerTree
{
    #region 판정 도우미

    /// <summary>화면이 보관하는 상태를 바꾸지 않고 행의 체크 수를 계산한다.</summary>
    internal PickerCounts CountsOf(PickerNode node)
    {
        // An object row counts as one of one and is checked only if its key is in Picked.
        if (node.Kind == PickerNodeKind.Object)
            return new PickerCounts(Picked.Contains(node.Key!.Value) ? 1 : 0, 1, AllKnown: true);
        if (!node.HasCheckBox) return new PickerCounts(0, 0, true);

        // Search counts are always complete because they come from a fixed result set, not from
        // lazy loads.
        if (_search is { } s)
            return new PickerCounts(s.CheckedOf(node), s.TotalOf(node), AllKnown: true);

        switch (node.Kind)
        {
            case PickerNodeKind.Category:
                // An unknown category gives a total of 0 with AllKnown false, so the display rule
                // can tell "not loaded yet" apart from "no objects".
                return new PickerCounts(node.PickedInCategory, node.State.IsKnown() ? node.Loaded.Count : 0, node.State.IsKnown());
            case PickerNodeKind.Schema:
            case PickerNodeKind.PublicSchema:
            {
                var picked = 0; var total = 0; var allKnown = true;
                foreach (var c in VisibleCategories(node))
                {
                    picked += c.PickedInCategory;
                    // For example, two visible categories, one loaded with 5 objects and one not
                    // loaded, give total 5 with allKnown false.
                    if (c.State.IsKnown()) total += c.Loaded.Count; else allKnown = false;
                }
                return new PickerCounts(picked, total, allKnown);
            }
            default: // 전체 행 · 시스템 그룹
            {
                var picked = 0; var total = 0; var allKnown = true;
                foreach (DbObjectType type in _enabled)
                {
                    picked += node.GroupPicked[(int)type];
                    total += node.GroupTotal[(int)type];
                    // GroupKnownCategories counts the members whose category of this type is
                    // known. If it is below the member count, at least one member is still
                    // unknown.
                    if (node.GroupKnownCategories[(int)type] < node.Members.Count) allKnown = false;
                }
                return new PickerCounts(picked, total, allKnown);
            }
        }
    }

    /// <summary>체크 박스의 표시 상태. 체크할 수 없는 행은 <c>false</c>.</summary>
    internal bool? CheckStateOf(PickerNode node)
    {
        if (!node.HasCheckBox) return false;
        var c = CountsOf(node);
        return TriStateRule.Display(c.Checked, c.Total, c.AllKnown);
    }

    /// <summary>행의 조회 상태. 자식 칸의 상태를 모아 파생한다.</summary>
    internal PickerLoadState LoadStateOf(PickerNode node) => node.Kind switch
    {
        PickerNodeKind.Category => node.State,
        PickerNodeKind.InvisibleSchema or PickerNodeKind.Object => PickerLoadState.Loaded,
        PickerNodeKind.InvisibleGroup => _invisibleState,
        _ => DeriveLoadState(VisibleCategoriesUnder(node).Select(c => c.State))
    };

    /// <summary>한 칸이라도 조회 중이면 묶음 전체가 조회 중이다. 그다음은 실패·중지·미조회 순으로 앞선다.</summary>
    private static PickerLoadState DeriveLoadState(IEnumerable<PickerLoadState> states)
    {
        var list = states.ToList();
        // A row with no visible categories reads as NotLoaded.
        if (list.Count == 0) return PickerLoadState.NotLoaded;
        // The order of these checks sets the priority. For example, {Loaded, Failed, Loading}
        // yields Loading, and {Loaded, Failed} yields Failed.
        if (list.Contains(PickerLoadState.Loading)) return PickerLoadState.Loading;
        if (list.Contains(PickerLoadState.Failed)) return PickerLoadState.Failed;
        if (list.Contains(PickerLoadState.Stopped)) return PickerLoadState.Stopped;
        if (list.Contains(PickerLoadState.NotLoaded)) return PickerLoadState.NotLoaded;
        // A mix of Loaded and Empty gives Loaded. Only an all-Empty list gives Empty.
        return list.All(s => s == PickerLoadState.Empty) ? PickerLoadState.Empty : PickerLoadState.Loaded;
    }

    /// <summary>행을 파생한 칸들의 실패 사유. 없으면 <c>null</c>.</summary>
    internal DbFailure? FailureOf(PickerNode node) => node.Kind switch
    {
        PickerNodeKind.Category => node.StateFailure,
        PickerNodeKind.InvisibleGroup => _invisibleFailure,
        PickerNodeKind.InvisibleSchema or PickerNodeKind.Object => null,
        _ => VisibleCategoriesUnder(node).Select(c => c.StateFailure).FirstOrDefault(f => f != null)
    };

    /// <summary>이 행 아래에 화면이 보여줄 자식. 조회 전이면 빈 목록.</summary>
    internal IReadOnlyList<PickerNode> VisibleChildrenOf(PickerNode node)
    {
        // In search mode, schema and system group rows keep only children with at least one
        // visible hit, and a category shows its hits sorted by name.
        if (_search is { } s)
            return node.Kind switch
            {
                PickerNodeKind.Category => s.Children.TryGetValue(node, out var k) ? k : Array.Empty<PickerNode>(),
                PickerNodeKind.Schema or PickerNodeKind.PublicSchema =>
                    VisibleCategories(node).Where(c => s.TotalOf(c) > 0).ToList(),
                PickerNodeKind.SystemGroup => node.Members.Where(m => s.TotalOf(m) > 0).ToList(),
                _ => Array.Empty<PickerNode>(),
            };
        return node.Kind switch
        {
            PickerNodeKind.Category => node.State.IsKnown() ? node.Loaded : Array.Empty<PickerNode>(),
            PickerNodeKind.Schema or PickerNodeKind.PublicSchema => VisibleCategories(node),
            PickerNodeKind.SystemGroup => node.Members,
            PickerNodeKind.InvisibleGroup => _invisible,
            _ => Array.Empty<PickerNode>(),
        };
    }

    #endregion

    #region 이벤트

    public event EventHandler? Changed;

    /// <summary>
    /// With no subscribers the null-conditional call does nothing.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    #endregion

    #region 합치기

    /// <summary>분류 종류 값으로 인덱스하는 집계 배열의 칸 수.</summary>
    internal static readonly int TypeSlots = Enum.GetValues<DbObjectType>().Max(v => (int)v) + 1;

    #endregion
}

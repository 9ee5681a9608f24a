using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MelraFen.Core.Report.Picker;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views;

/// <summary>
/// ReportObjectPicker 트리의 화면 행 하나. 모델 노드(<see cref="PickerNode"/>)마다 한 번 만들어
/// 제자리에서 갱신하고, 노드가 없는 행은 설명 줄(info) 또는 펼침 화살표용 자리표시 행이다.
/// </summary>
public sealed class ReportPickerTreeRow : INotifyPropertyChanged
{
    private readonly ReportObjectPicker? _picker;
    private readonly string _text = string.Empty;
    private bool _isExpanded;
    private ReportPickerTreeRow? _placeholder;
    private Dictionary<string, ReportPickerTreeRow>? _infoRows;

    /// <param name="tree">The model the node belongs to; the node reads its derived state through it.</param>
    public ReportPickerTreeRow(ReportObjectPicker picker, PickerTree tree, PickerNode node)
    {
        ArgumentNullException.ThrowIfNull(tree);
        _picker = picker;
        Node = node;
    }

    /// <summary>A row with no node: an info line or the placeholder under a closed level.</summary>
    private ReportPickerTreeRow(string text) => _text = text;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The model node, or null for info and placeholder rows.</summary>
    public PickerNode? Node { get; }

    /// <summary>Child rows shown under this row; kept in place by <see cref="ReportObjectPicker.SyncCollection"/>.</summary>
    public ObservableCollection<ReportPickerTreeRow> Children { get; } = new();

    /// <summary>The checkbox state the model computes (three states); rows without a node are unchecked.</summary>
    public bool? IsChecked => Node is null ? false : Node.CheckState;

    public string Text => Node is null ? _text : TextOf(Node);

    /// <summary>
    /// Bound two-way to the tree item. Opening a row tells the picker, which reads what the node
    /// needs and fills the child rows.
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            OnPropertyChanged();
            if (value && Node is not null) _picker?.OnRowExpanded(this);
        }
    }

    /// <summary>Tells the screen that the checkbox and text may have changed.</summary>
    public void RaiseChanged()
    {
        OnPropertyChanged(nameof(IsChecked));
        OnPropertyChanged(nameof(Text));
    }

    /// <summary>A closed row holds one placeholder child so its expander arrow shows, or none.</summary>
    public void SetPlaceholder(bool show)
        => ReportObjectPicker.SyncCollection(Children,
            show ? new[] { _placeholder ??= new ReportPickerTreeRow("…") } : Array.Empty<ReportPickerTreeRow>());

    /// <summary>The info row for one explanation line; the same line gives the same row object.</summary>
    public ReportPickerTreeRow InfoRow(string line)
    {
        _infoRows ??= new Dictionary<string, ReportPickerTreeRow>(StringComparer.Ordinal);
        if (!_infoRows.TryGetValue(line, out var row))
            _infoRows[line] = row = new ReportPickerTreeRow(line);
        return row;
    }

    public void SetChildren(IReadOnlyList<ReportPickerTreeRow> rows)
        => ReportObjectPicker.SyncCollection(Children, rows);

    private string TextOf(PickerNode node)
    {
        var text = node.Kind switch
        {
            PickerNodeKind.AllRow => L.T("Report_Pick_AllRow", "전체"),
            PickerNodeKind.SystemGroup => L.T("Report_Pick_SystemGroup", "Oracle 내장 스키마"),
            PickerNodeKind.InvisibleGroup => L.T("Report_Pick_InvisibleGroup", "오브젝트가 안 보이는 스키마"),
            PickerNodeKind.Schema when node.IsSessionUserSchema
                => node.Name + " " + L.T("Tree_CurrentUser", "(현재 유저)"),
            PickerNodeKind.Category when node.Category is { } c
                => L.T(c.ResourceKey, c.Fallback) + CountText(node),
            _ => node.Name,
        };

        // Loading and failure show on the row itself, so a group that is still reading does not
        // look empty.
        return node.LoadState switch
        {
            PickerLoadState.Loading => text + " " + L.T("Report_Pick_RowLoading", "(읽는 중…)"),
            PickerLoadState.Failed => text + " " + L.T("Report_Pick_RowFailed", "(읽지 못함)"),
            _ => text,
        };
    }

    /// <summary>Checked and known counts of a category once it has been read, e.g. " (2/15)".</summary>
    private static string CountText(PickerNode category)
        => category.State.IsKnown() ? $" ({category.PickedInCategory}/{category.Loaded.Count})" : string.Empty;

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/*
 * Window that saves DDL snapshots of an owner's objects through the injected snapshot service,
 * lists stored snapshots, shows the objects of the selected one, and compares two of them. The
 * list is loaded when the window opens and reloaded after each successful save. Both the list box
 * and the combo box get the same wrapper items, so the baseline snapshot is picked in the list and
 * the target in the combo. Service errors are caught in each handler and shown in the status text
 * rather than thrown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class DDLSnapshotWindow : Window
{
    private readonly IDDLSnapshotService _svc;
    private readonly IOracleSession _session;

    public DDLSnapshotWindow(IDDLSnapshotService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc = svc;
        _session = session;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // RefreshSnapshotListAsync catches its own exceptions, so this async void handler does not
        // let a load failure escape.
        await RefreshSnapshotListAsync();
    }

    private async void TakeSnapshot_Click(object sender, RoutedEventArgs e)
    {
        var owner = OwnerBox.Text.Trim();
        var label = LabelBox.Text.Trim();
        // Only the owner is required; the label may stay empty after trimming and is passed on as
        // is.
        if (string.IsNullOrWhiteSpace(owner))
        {
            StatusText.Text = "Owner를 입력하세요.";
            return;
        }
        StatusText.Text = "스냅샷 저장 중...";
        try
        {
            var snap = await _svc.TakeSnapshotAsync(owner, label, _session);
            StatusText.Text = $"스냅샷 저장 완료: {snap.Objects.Count}개 오브젝트";
            // The list is reloaded so the new snapshot appears in both the list and the combo.
            await RefreshSnapshotListAsync();
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private void Snapshot_Selected(object sender, SelectionChangedEventArgs e)
    {
        // When nothing is selected, the pattern fails and the object grid is cleared.
        if (SnapshotList.SelectedItem is SnapshotListItem item)
            ObjectGrid.ItemsSource = item.Snapshot.Objects;
        else
            ObjectGrid.ItemsSource = null;
    }

    private async void Compare_Click(object sender, RoutedEventArgs e)
    {
        if (SnapshotList.SelectedItem is not SnapshotListItem oldItem)
        {
            StatusText.Text = "비교할 기준 스냅샷을 목록에서 선택하세요.";
            return;
        }
        // Nothing stops the same snapshot from being chosen as both baseline and target.
        if (SnapCombo.SelectedItem is not SnapshotListItem newItem)
        {
            StatusText.Text = "비교 대상 스냅샷을 선택하세요.";
            return;
        }
        StatusText.Text = "비교 중...";
        try
        {
            var changes = await _svc.CompareAsync(oldItem.Snapshot.Id, newItem.Snapshot.Id);
            ChangeGrid.ItemsSource = changes;
            // For example, 5 changes with 2 added, 1 removed and 2 modified read as "5건 (추가 2 / 삭제
            // 1 / 변경 2)"; any other kind is counted only in the total.
            StatusText.Text = $"변경사항: {changes.Count}건 " +
                $"(추가 {changes.Count(c => c.Kind == DdlChangeKind.Added)} / " +
                $"삭제 {changes.Count(c => c.Kind == DdlChangeKind.Removed)} / " +
                $"변경 {changes.Count(c => c.Kind == DdlChangeKind.Modified)})";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async System.Threading.Tasks.Task RefreshSnapshotListAsync()
    {
        try
        {
            var snaps = await _svc.ListSnapshotsAsync();
            // Each snapshot is wrapped once, and the same list instance is bound to both controls.
            var items = snaps.Select(s => new SnapshotListItem(s)).ToList();
            SnapshotList.ItemsSource = items;
            SnapCombo.ItemsSource = items;
        }
        catch (Exception ex) { StatusText.Text = "목록 로드 오류: " + ex.Message; }
    }
}

public class SnapshotListItem
{
    public DdlSnapshot Snapshot { get; }
    /// <summary>
    /// Label, capture time to the minute, and object count, e.g. "base  —  &lt;date time&gt;
    /// (42개)".
    /// </summary>
    public string SummaryText => $"{Snapshot.Label}  —  {Snapshot.TakenAt:yyyy-MM-dd HH:mm}  ({Snapshot.Objects.Count}개)";
    public SnapshotListItem(DdlSnapshot snapshot) => Snapshot = snapshot;
}

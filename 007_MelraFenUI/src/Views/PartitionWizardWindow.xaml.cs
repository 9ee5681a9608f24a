/*
 * Partition wizard for one owner and table: it loads the table's partitions into a grid, builds
 * partition DDL from the form, and adds a single range partition after a confirmation.
 * _loadedOwner and _loadedTable record which table the grid currently shows. The DDL step reuses
 * the grid's partitions only when they match the boxes, and both loading paths set these fields
 * after a successful fetch. Names are trimmed and upper-cased before use, while the high value is
 * only trimmed. Service failures end up as an error message in the status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class PartitionWizardWindow : Window
{
    private readonly IPartitionWizardService _svc;
    private readonly IOracleSession _session;
    /// <summary>
    /// These fields are null until the first successful load or add, so until then the DDL step
    /// treats the grid as unrelated to any typed table.
    /// </summary>
    private string? _loadedOwner;
    private string? _loadedTable;

    public PartitionWizardWindow(IPartitionWizardService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc = svc;
        _session = session;
    }

    private async void LoadPartitions_Click(object sender, RoutedEventArgs e)
    {
        var owner = OwnerBox.Text.Trim().ToUpper();
        var table = TableBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(table))
        {
            StatusText.Text = "Owner와 테이블명을 입력하세요.";
            return;
        }

        StatusText.Text = "조회 중...";
        try
        {
            var parts = await _svc.GetPartitionsAsync(owner, table, _session);
            PartitionGrid.ItemsSource = parts;
            _loadedOwner = owner;
            _loadedTable = table;
            StatusText.Text = $"{parts.Count}개 파티션 조회됨";
        }
        catch (Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
    }

    private void GenerateDdl_Click(object sender, RoutedEventArgs e)
    {
        var owner   = OwnerBox.Text.Trim().ToUpper();
        var table   = TableBox.Text.Trim().ToUpper();
        var colName = ColNameBox.Text.Trim().ToUpper();
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(table) || string.IsNullOrEmpty(colName))
        {
            StatusText.Text = "Owner, 테이블명, 파티션 컬럼을 입력하세요.";
            return;
        }

        try
        {
            // A missing or unknown selection falls back to Range, so with nothing chosen the DDL
            // is built as a range partition.
            var partType = ((PartTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString()) switch
            {
                "Range"    => PartitionType.Range,
                "List"     => PartitionType.List,
                "Hash"     => PartitionType.Hash,
                "Interval" => PartitionType.Interval,
                _          => PartitionType.Range,
            };

            // 현재 파티션 목록을 RangePartitionDef으로 변환해 Spec에 포함
            var existingParts = (IReadOnlyList<RangePartitionDef>?)((owner == _loadedOwner && table == _loadedTable ? PartitionGrid.ItemsSource : null) as IEnumerable<PartitionInfo>)
                ?.Select(p => new RangePartitionDef(p.Name, p.HighValue!))
                .ToList().AsReadOnly()
                ?? Array.Empty<RangePartitionDef>();

            // Existing partitions come from the grid only when it was last loaded for the owner
            // and table the boxes now name; otherwise, or with nothing loaded, the list is
            // empty.
            var spec = new PartitionSpec(
                Owner: owner, TableName: table,
                Type: partType, ColumnName: colName,
                Partitions: existingParts,
                IntervalExpr: IntervalBox.Text.Trim() is { Length: > 0 } v ? v : null);

            // The spec becomes text synchronously and without the session; the DDL is only shown
            // here, not run. IntervalExpr is null when the interval box is blank.
            DdlBox.Text = _svc.GeneratePartitionDdl(spec);
            StatusText.Text = "DDL 생성 완료";
        }
        catch (Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
    }

    private async void AddPartition_Click(object sender, RoutedEventArgs e)
    {
        var owner    = OwnerBox.Text.Trim().ToUpper();
        var table    = TableBox.Text.Trim().ToUpper();
        var partName = NewPartNameBox.Text.Trim().ToUpper();
        // The high value is passed through as typed apart from trimming; unlike the names it is
        // not upper-cased, so any text inside it keeps its case.
        var highVal  = NewHighValueBox.Text.Trim();

        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(table) ||
            string.IsNullOrEmpty(partName) || string.IsNullOrEmpty(highVal))
        {
            StatusText.Text = "모든 필드를 입력하세요.";
            return;
        }

        // Declining the dialog returns before any status change or database call.
        if (MessageBox.Show(
            MelraFen.UI.Themes.L.F("Win_PartitionWizard_AddConfirm_Message", "파티션 {0} (VALUES LESS THAN {1})을 추가하시겠습니까?", partName, highVal),
            MelraFen.UI.Themes.L.T("Win_PartitionWizard_AddConfirm_Title", "파티션 추가 확인"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        StatusText.Text = "파티션 추가 중...";
        try
        {
            // The new partition is always sent as a RangePartitionDef, whatever type the combo box
            // shows.
            await _svc.AddPartitionAsync(owner, table,
                new RangePartitionDef(partName, highVal), _session);
            StatusText.Text = "파티션 " + partName + " 추가 완료";
            // The grid is reloaded from the database rather than patched locally, and the loaded
            // owner and table are updated so a later DDL run includes the new partition. If the
            // add succeeds but this reload fails, the status line shows the error even though the
            // partition was added.
            var parts = await _svc.GetPartitionsAsync(owner, table, _session);
            PartitionGrid.ItemsSource = parts;
            _loadedOwner = owner;
            _loadedTable = table;
        }
        catch (Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
    }

    private void PartTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire during InitializeComponent, before the interval controls are
        // assigned, so the handler waits until they exist.
        if (IntervalLabel == null || IntervalBox == null) return;
        var sel = (PartTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString();
        // Only Interval shows the interval inputs. Collapsing hides the box without clearing it,
        // and GenerateDdl reads IntervalBox whatever type is chosen.
        var show = sel == "Interval";
        IntervalLabel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        IntervalBox.Visibility   = show ? Visibility.Visible : Visibility.Collapsed;
    }
}

/*
 * Edits keyboard shortcuts. On load, mappings from the service are copied into KeyMappingRow
 * objects for the grid. On save, the rows are turned back into KeyMapping records and the whole
 * list is handed to the service. Reset asks for confirmation, resets on the service side and then
 * reloads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class KeyForgeWindow : Window
{
    private readonly IKeyForgeService _svc;

    public KeyForgeWindow(IKeyForgeService svc)
    {
        InitializeComponent();
        _svc = svc;
        Loaded += async (_, _) => await LoadMappingsAsync();
    }

    private async System.Threading.Tasks.Task LoadMappingsAsync()
    {
        StatusText.Text = "로딩 중...";
        try
        {
            var mappings = await _svc.GetMappingsAsync();
            KeyGrid.ItemsSource = mappings.Select(m => new KeyMappingRow(m.CommandId, m.CommandName, m.Gesture)).ToList();
            StatusText.Text = $"{mappings.Count}개 단축키";
        }
        catch (Exception ex) { StatusText.Text = "로드 실패: " + ex.Message; }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Commits any edit still open in the grid, so the typed gesture is in the row object
        // before the rows are read.
        KeyGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // ItemsSource is null when loading never succeeded, and in that case nothing is saved.
        var rows = KeyGrid.ItemsSource?.Cast<KeyMappingRow>().ToList();
        if (rows is null) return;

        StatusText.Text = "저장 중...";
        try
        {
            var mappings = rows.Select(r => new KeyMapping(r.CommandId, r.CommandName, r.Gesture)).ToList();
            await _svc.SaveMappingsAsync(mappings);
            StatusText.Text = "저장 완료";
        }
        catch (Exception ex) { StatusText.Text = "저장 실패: " + ex.Message; }
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, MelraFen.UI.Themes.L.T("Win_KeyForge_ResetConfirm_Message", "단축키를 기본값으로 복원하시겠습니까?"), MelraFen.UI.Themes.L.T("Win_KeyForge_ResetConfirm_Title", "기본값 복원 확인"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        StatusText.Text = "복원 중...";
        try
        {
            await _svc.ResetToDefaultsAsync();
            await LoadMappingsAsync();
            StatusText.Text = "기본값 복원 완료";
        }
        catch (Exception ex) { StatusText.Text = "복원 실패: " + ex.Message; }
    }
}

/// <summary>
/// Grid row wrapper whose only writable property is Gesture. Id and name pass back unchanged on
/// save while the gesture can be edited.
/// </summary>
internal sealed class KeyMappingRow
{
    public string CommandId { get; }
    public string CommandName { get; }
    public string Gesture { get; set; }

    public KeyMappingRow(string commandId, string commandName, string gesture)
    {
        CommandId = commandId;
        CommandName = commandName;
        Gesture = gesture;
    }
}

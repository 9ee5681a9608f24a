/*
 * Runs a WPF window that lists connection tags from IConnectTagService in TagGrid and lets the
 * user add, edit or delete them through a form. Selecting a grid row copies its values into the
 * form. Each successful mutation calls the service, sets _isDirty, reloads the whole list from the
 * service instead of patching _tags, and then clears the form and selection. All service calls
 * share one CancellationTokenSource, which OnClosed cancels, so the resulting
 * OperationCanceledException is swallowed in every handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelraFen.UI.Views;
using MelraFen.Core.Services;
using MelraFen.UI.Helpers;
using MelraFen.UI.Themes;
using System.Text.Json;

public partial class ConnectTagWindow : Window
{
    private readonly IConnectTagService _service;
    /// <summary>
    /// Replaced with a new list on each load, never edited in place.
    /// </summary>
    private List<ConnectTagRow> _tags = new();
    private ConnectTagRow? _selectedRow;
    /// <summary>
    /// Shared by every service call and cancelled and disposed only in OnClosed.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private bool _isDirty;

    public ConnectTagWindow(IConnectTagService service)
    {
        InitializeComponent();
        _service = service;
        // The combo holds enum names as strings, so rows store Environment as text and ToRecord
        // parses it back.
        EnvCombo.ItemsSource = Enum.GetNames(typeof(ConnectEnvironment));
        EnvCombo.SelectedIndex = 0;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadTagsAsync();
        Tutorial.TutorialController.Instance.Show(this, "connect-tag");
        // Detaching before attaching keeps a repeated Loaded event from registering the handler
        // twice.
        Tutorial.TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
        Tutorial.TutorialState.Instance.OnChanged += TutorialState_OnChanged;
    }

    private void TutorialState_OnChanged(object? sender, EventArgs e) =>
        Tutorial.TutorialController.Instance.Show(this, "connect-tag");

    private async Task LoadTagsAsync()
    {
        try
        {
            var tags = await _service.GetAllTagsAsync(_cts.Token);
            _tags = tags.Select(new Func<ConnectTag, ConnectTagRow>(t => new ConnectTagRow
            {
                ProfileName = t.ProfileName,
                Environment = t.Environment.ToString(),
                ColorHex = t.ColorHex,
                AutoEnableProdGuard = t.AutoEnableProdGuard
            })).ToList();
            // Setting ItemsSource to null first forces the DataGrid to rebind even if it already
            // showed a list.
            TagGrid.ItemsSource = null;
            TagGrid.ItemsSource = _tags;
            SetStatus($"{_tags.Count}개 태그");
        }
        catch (System.Text.Json.JsonException)
        {
            // A JSON parse failure is treated as a damaged tag file, and the grid is emptied
            // instead of keeping stale rows.
            SetStatus("태그 파일이 손상되었습니다. 백업이 생성되었습니다.", isError: true);
            _tags = [];
            TagGrid.ItemsSource = _tags;
        }
        catch (OperationCanceledException) { /* 무시 */ }
        catch (Exception ex)
        {
            SetStatus("태그 로드 실패: " + ex.Message, isError: true);
        }
    }

    private void TagGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TagGrid.SelectedItem is ConnectTagRow row)
        {
            _selectedRow = row;
            ProfileNameBox.Text = row.ProfileName;
            EnvCombo.SelectedItem = row.Environment;
            ColorHexBox.Text = row.ColorHex;
            ProdGuardCheck.IsChecked = row.AutoEnableProdGuard;
        }
    }

    private void ColorHexBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var hex = ColorHexBox.Text.Trim();
        // An invalid hex never reaches ColorConverter, so ConvertFromString runs only on text the
        // validator accepted.
        if (ColorHexValidator.IsValid(hex))
        {
            ColorPreview.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            ColorHexBox.BorderBrush = SystemColors.ControlDarkBrush;
        }
        else
        {
            ColorPreview.Background = System.Windows.Media.Brushes.Gray;
            ColorHexBox.BorderBrush = System.Windows.Media.Brushes.OrangeRed;
        }
    }

    private async void AddBtn_Click(object sender, RoutedEventArgs e)
    {
        var name = ProfileNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name)) { SetStatus("프로파일명을 입력하세요.", isError: true); return; }
        if (name.Length > 100) { SetStatus("프로파일명은 100자 이하.", isError: true); return; }

        var hex = ColorHexBox.Text.Trim();
        if (!ColorHexValidator.IsValid(hex))
        { SetStatus("올바른 HEX 색상 코드를 입력하세요. 예: #4A90D9", isError: true); return; }

        // The duplicate check ignores case, so adding "Prod-DB" while "prod-db" exists asks to
        // overwrite first.
        if (_tags.Any(t => t.ProfileName.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            var result = MessageBox.Show(this,
                L.F("Win_ConnectTag_OverwriteConfirm_Message", "'{0}' 태그가 이미 있습니다. 덮어쓰시겠습니까?", name),
                "ConnectTag", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
        }

        // Disabling the button blocks a second click while the save awaits, and finally re-enables
        // it even on failure.
        AddBtn.IsEnabled = false;
        try
        {
            var row = new ConnectTagRow
            {
                ProfileName = name,
                Environment = EnvCombo.SelectedItem?.ToString() ?? nameof(ConnectEnvironment.Dev),
                ColorHex = hex,
                AutoEnableProdGuard = ProdGuardCheck.IsChecked == true
            };
            await _service.SaveTagAsync(row.ToRecord(), _cts.Token);
            _isDirty = true;
            await LoadTagsAsync();
            SetStatus($"'{name}' 태그가 저장되었습니다.");
            ClearForm();
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { SetStatus("저장 실패: " + ex.Message, isError: true); }
        finally { AddBtn.IsEnabled = true; }
    }

    private async void EditBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRow == null) { SetStatus("수정할 태그를 선택하세요.", isError: true); return; }
        var oldName = _selectedRow.ProfileName;
        var name = ProfileNameBox.Text.Trim();
        if (string.IsNullOrEmpty(name)) { SetStatus("프로파일명을 입력하세요.", isError: true); return; }
        if (name.Length > 100) { SetStatus("프로파일명은 100자 이하.", isError: true); return; }

        var hex = ColorHexBox.Text.Trim();
        if (!ColorHexValidator.IsValid(hex))
        { SetStatus("올바른 HEX 색상 코드를 입력하세요. 예: #4A90D9", isError: true); return; }

        try
        {
            var row = new ConnectTagRow
            {
                ProfileName = name,
                Environment = EnvCombo.SelectedItem?.ToString() ?? nameof(ConnectEnvironment.Dev),
                ColorHex = hex,
                AutoEnableProdGuard = ProdGuardCheck.IsChecked == true
            };
            // The new record is saved before the old one is removed, so a failed save leaves the
            // original tag in place.
            await _service.SaveTagAsync(row.ToRecord(), _cts.Token);
            // The ordinal comparison treats a case-only rename such as "Prod" to "prod" as a
            // rename and removes the old name.
            if (!string.Equals(oldName, name, StringComparison.Ordinal))
                await _service.RemoveTagAsync(oldName, _cts.Token);
            _isDirty = true;
            await LoadTagsAsync();
            SetStatus($"'{name}' 태그가 수정되었습니다.");
            ClearForm();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { SetStatus("수정 실패: " + ex.Message, isError: true); }
    }

    private async void DeleteBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedRow == null) { SetStatus("삭제할 태그를 선택하세요.", isError: true); return; }
        // Nothing is removed unless the user confirms with Yes.
        var result = MessageBox.Show(this,
            L.F("Common_DeleteConfirm", "'{0}'을 삭제하시겠습니까?", _selectedRow.ProfileName),
            L.T("Common_DeleteConfirmTitle", "삭제 확인"),
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            await _service.RemoveTagAsync(_selectedRow.ProfileName, _cts.Token);
            _isDirty = true;
            await LoadTagsAsync();
            SetStatus("태그가 삭제되었습니다.");
            ClearForm();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { SetStatus("삭제 실패: " + ex.Message, isError: true); }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Detaching from the singleton's event stops it from holding this closed window.
        Tutorial.TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
        // Cancelling before Dispose ends any pending service call, and its handler ignores the
        // cancellation.
        _cts.Cancel();
        _cts.Dispose();
        base.OnClosed(e);
    }

    // ──── Helper Methods ────

    private void ClearForm()
    {
        ProfileNameBox.Text = "";
        EnvCombo.SelectedIndex = 0;
        // Resetting the text raises TextChanged, which repaints the preview with the default
        // color.
        ColorHexBox.Text = "#4A90D9";
        ProdGuardCheck.IsChecked = false;
        _selectedRow = null;
        // Clearing the selection raises SelectionChanged, but the null item fails the pattern
        // match, so the form stays empty.
        TagGrid.SelectedItem = null;
    }

    private void SetStatus(string msg, bool isError = false)
    {
        StatusText.Text = msg;
        // FindResource throws if TextAccentBrush is not defined in the reachable resources.
        StatusText.Foreground = isError ? System.Windows.Media.Brushes.OrangeRed : (System.Windows.Media.Brush)FindResource("TextAccentBrush");
    }

    /// <summary>
    /// Stores the environment as a string so the grid and combo can bind to enum names directly.
    /// </summary>
    internal sealed class ConnectTagRow
    {
        public string ProfileName { get; set; } = "";
        public string Environment { get; set; } = "Dev";
        public string ColorHex { get; set; } = "#4A90D9";
        public bool AutoEnableProdGuard { get; set; }

        public ConnectTag ToRecord()
        {
            // If parsing fails, env keeps default(ConnectEnvironment), the enum's zero value,
            // because the TryParse result is discarded.
            _ = Enum.TryParse<ConnectEnvironment>(Environment, out var env);
            return new ConnectTag(ProfileName, env, ColorHex, AutoEnableProdGuard);
        }
    }
}

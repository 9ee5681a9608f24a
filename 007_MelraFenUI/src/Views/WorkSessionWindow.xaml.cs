using MelraFen.Core.Services;
using System.Windows;
using System.Windows.Controls;

namespace MelraFen.UI.Views;

public partial class WorkSessionWindow : Window
{
    private readonly IWorkSessionService _svc;
    private readonly Func<IReadOnlyList<TabState>>? _getCurrentTabs;
    private readonly Action<WorkSession>? _onLoad;

    /// <param name="svc">세션 서비스</param>
    /// <param name="getCurrentTabs">현재 열린 탭 목록 제공 함수(저장 시 필요)</param>
    /// <param name="onLoad">불러오기 완료 시 호출될 콜백</param>
    public WorkSessionWindow(
        IWorkSessionService svc,
        Func<IReadOnlyList<TabState>>? getCurrentTabs = null,
        Action<WorkSession>? onLoad = null)
    {
        InitializeComponent();
        _svc = svc;
        _getCurrentTabs = getCurrentTabs;
        _onLoad = onLoad;
        Loaded += Window_Loaded;
    }

    /// <summary>
    /// Subscribes to TutorialState.OnChanged on every load and never unsubscribes, so the handler
    /// keeps this window reachable after it closes and calls Show with it on later changes.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
        MelraFen.UI.Tutorial.TutorialController.Instance.Show(this, "work-session");
        MelraFen.UI.Tutorial.TutorialState.Instance.OnChanged += (_, _) =>
            MelraFen.UI.Tutorial.TutorialController.Instance.Show(this, "work-session");
    }

    /// <summary>
    /// Any failure is shown as a warning and the current list is left as it was, so a failed
    /// refresh after a save or delete keeps showing stale entries.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            var sessions = await _svc.ListAsync();
            SessionList.ItemsSource = sessions;
        }
        catch (Exception ex)
        {
            MelraFen.UI.Helpers.ErrorAlert.Show(this,
                "Win_WorkSession_ErrorCaption",
                "WorkSession", "세션 목록 로드 실패: " + ex.Message,
                MelraFen.UI.Helpers.AlertSeverity.Warning, null, ex);
        }
    }

    /// <summary>
    /// Clearing the preview when nothing is selected keeps tabs of a deleted or replaced session
    /// from lingering after ItemsSource changes.
    /// </summary>
    private void SessionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SessionList.SelectedItem is WorkSession ws)
            TabPreview.ItemsSource = ws.Tabs;
        else
            TabPreview.ItemsSource = null;
    }

    /// <summary>현재 열린 탭 스냅샷을 저장</summary>
    private async void SaveCurrent_Click(object sender, RoutedEventArgs e)
    {
        // Without a tab provider there is nothing to snapshot, so saving stops before asking for a
        // name.
        if (_getCurrentTabs is null)
        {
            MessageBox.Show(this, Themes.L.T("Win_WorkSession_NoTabs", "탭 정보를 가져올 수 없습니다."), "WorkSession",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 세션 이름 입력 — 중첩 DoEvents 없음, 별도 InputBox 사용
        var name = InputDialog.Show(this, Themes.L.T("Win_WorkSession_NamePrompt", "세션 이름을 입력하세요:"), Themes.L.T("Win_WorkSession_SaveTitle", "세션 저장"));
        // Cancel returns null and a blank name is treated the same, so neither reaches SaveAsync.
        if (string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            // The tab list is taken at click time, after the name dialog closes, so it reflects
            // tabs as they are when the user confirms.
            await _svc.SaveAsync(name, _getCurrentTabs());
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            MelraFen.UI.Helpers.ErrorAlert.Show(this, "Win_WorkSession_ErrorCaption", "WorkSession", "저장 실패: " + ex.Message,
                MelraFen.UI.Helpers.AlertSeverity.Error, null, ex);
        }
    }

    /// <summary>선택된 세션을 불러와 콜백 호출</summary>
    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        if (SessionList.SelectedItem is not WorkSession ws)
            return;

        try
        {
            var loaded = await _svc.LoadAsync(ws.Name);
            // A null result means the session could not be read; the window stays open so the user
            // can pick another.
            if (loaded is null)
            {
                MessageBox.Show(this, Themes.L.T("Win_WorkSession_LoadFailed", "세션을 불러올 수 없습니다."), "WorkSession",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The callback runs before Close, while the window is still the owner for any dialog
            // the callback shows; with no callback the window just closes.
            _onLoad?.Invoke(loaded);
            Close();
        }
        catch (Exception ex)
        {
            MelraFen.UI.Helpers.ErrorAlert.Show(this, "Win_WorkSession_LoadErrorCaption", "오류", "세션 불러오기 실패: " + ex.Message,
                MelraFen.UI.Helpers.AlertSeverity.Error, null, ex);
        }
    }

    /// <summary>선택된 세션 삭제</summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SessionList.SelectedItem is not WorkSession ws)
            return;

        var result = MessageBox.Show(this,
            Themes.L.F("Win_WorkSession_DeleteConfirm", "'{0}'을 삭제할까요?", ws.Name),
            Themes.L.T("Common_Confirm", "확인"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Anything but Yes, including closing the box, cancels the delete.
        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            await _svc.DeleteAsync(ws.Name);
            // The preview is cleared first because the refreshed list may no longer contain the
            // deleted session and selection may not change.
            TabPreview.ItemsSource = null;
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            MelraFen.UI.Helpers.ErrorAlert.Show(this, "Win_WorkSession_ErrorCaption", "WorkSession", "삭제 실패: " + ex.Message,
                MelraFen.UI.Helpers.AlertSeverity.Error, null, ex);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
        => Close();
}

/// <summary>단일 문자열 입력용 간단 InputBox (중첩 DoEvents 없이 구현)</summary>
internal static class InputDialog
{
    /// <summary>
    /// Returns the typed text only when OK closed the dialog; Cancel, Escape or closing the window
    /// gives null. The text may still be empty or whitespace.
    /// </summary>
    public static string? Show(Window owner, string prompt, string title)
    {
        // Brush lookups use FindResource on the owner, which throws if a key is missing from its
        // resources.
        var dlg = new Window
        {
            Title = title,
            Width = 360,
            Height = 140,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            Background = (System.Windows.Media.Brush)owner.FindResource("BackgroundDark")
        };

        var tb = new TextBox
        {
            Margin = new Thickness(12, 8, 12, 4),
            Padding = new Thickness(4, 3, 4, 3),
            Background = (System.Windows.Media.Brush)owner.FindResource("BackgroundMid"),
            Foreground = (System.Windows.Media.Brush)owner.FindResource("ForegroundBrush"),
            BorderBrush = (System.Windows.Media.Brush)owner.FindResource("BorderBrush"),
            MaxLength = 200
        };

        var okBtn = new Button
        {
            Content = Themes.L.T("Common_Ok", "확인"),
            Width = 72,
            Height = 26,
            IsDefault = true,
            Margin = new Thickness(0, 0, 8, 0),
            Background = (System.Windows.Media.Brush)owner.FindResource("AccentBrush"),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0)
        };
        // Setting DialogResult closes a window shown with ShowDialog, so no explicit Close is
        // needed; IsCancel handles the other path.
        okBtn.Click += (_, _) => { dlg.DialogResult = true; };

        var cancelBtn = new Button
        {
            Content = Themes.L.T("Common_Cancel", "취소"),
            Width = 72,
            Height = 26,
            IsCancel = true,
            Background = (System.Windows.Media.Brush)owner.FindResource("BackgroundMid"),
            Foreground = (System.Windows.Media.Brush)owner.FindResource("ForegroundBrush"),
            BorderBrush = (System.Windows.Media.Brush)owner.FindResource("BorderBrush")
        };

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 4, 12, 8)
        };
        btnPanel.Children.Add(okBtn);
        btnPanel.Children.Add(cancelBtn);

        var promptLabel = new TextBlock
        {
            Text = prompt,
            Margin = new Thickness(12, 10, 12, 2),
            Foreground = (System.Windows.Media.Brush)owner.FindResource("ForegroundBrush")
        };

        var panel = new StackPanel();
        panel.Children.Add(promptLabel);
        panel.Children.Add(tb);
        panel.Children.Add(btnPanel);

        dlg.Content = panel;
        // Focus is set after Loaded because the text box cannot take focus before the window is
        // shown.
        dlg.Loaded += (_, _) => tb.Focus();

        bool? ok = dlg.ShowDialog();
        return ok == true ? tb.Text : null;
    }
}

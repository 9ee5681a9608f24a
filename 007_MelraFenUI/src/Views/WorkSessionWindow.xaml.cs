/*
 * Lets the user list, preview, save, load and delete saved work sessions through the injected
 * session service. Loaded runs the first list refresh, shows the tutorial for this window and
 * subscribes to tutorial changes, and Closed removes that subscription. Saving needs the tab
 * snapshot function, and loading passes the result to the load callback and then closes the
 * window. Save and delete refresh the list after they succeed. Service failures are caught inside
 * each async void handler and shown as an alert, so they do not escape the handler.
 */
using MelraFen.Core.Services;
using System.Windows;
using System.Windows.Controls;
using MelraFen.UI.Helpers;

namespace MelraFen.UI.Views;

public partial class WorkSessionWindow : Window
{
    private readonly IWorkSessionService _svc;
    /// <summary>
    /// Null when the window was opened without a way to read the open tabs; saving then only shows
    /// a warning.
    /// </summary>
    private readonly Func<IReadOnlyList<TabState>>? _getCurrentTabs;
    /// <summary>
    /// Optional; when it is null, a successful load just closes the window without passing the
    /// session anywhere.
    /// </summary>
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
        // Unsubscribes from the singleton tutorial state so that it holds no reference to this
        // window after the window closes.
        Closed += (_, _) => MelraFen.UI.Tutorial.TutorialState.Instance.OnChanged -= TutorialState_Changed;
    }

    private void TutorialState_Changed(object? sender, EventArgs e)
        => MelraFen.UI.Tutorial.TutorialController.Instance.Show(this, "work-session");

    /// <summary>
    /// Subscribes to TutorialState.OnChanged once per window; the handler is removed when the
    /// window closes.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
        MelraFen.UI.Tutorial.TutorialController.Instance.Show(this, "work-session");
        // Removing the handler before adding it keeps at most one subscription from this window,
        // even if Loaded fires more than once.
        MelraFen.UI.Tutorial.TutorialState.Instance.OnChanged -= TutorialState_Changed;
        MelraFen.UI.Tutorial.TutorialState.Instance.OnChanged += TutorialState_Changed;
    }

    private async Task RefreshAsync()
    {
        try
        {
            var sessions = await _svc.ListAsync();
            // On failure the assignment is skipped, so the list keeps whatever ItemsSource it had
            // before.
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

    private void SessionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // When nothing is selected, or the item is not a WorkSession, the preview is cleared so it
        // does not keep showing the tabs of an earlier selection.
        if (SessionList.SelectedItem is WorkSession ws)
            TabPreview.ItemsSource = ws.Tabs;
        else
            TabPreview.ItemsSource = null;
    }

    /// <summary>현재 열린 탭 스냅샷을 저장</summary>
    private async void SaveCurrent_Click(object sender, RoutedEventArgs e)
    {
        if (_getCurrentTabs is null)
        {
            MessageBox.Show(this, Themes.L.T("Win_WorkSession_NoTabs", "탭 정보를 가져올 수 없습니다."), "WorkSession",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 세션 이름 입력 — 중첩 DoEvents 없음, 별도 InputBox 사용
        var name = InputDialog.Show(this, Themes.L.T("Win_WorkSession_NamePrompt", "세션 이름을 입력하세요:"), Themes.L.T("Win_WorkSession_SaveTitle", "세션 저장"));
        // A cancelled dialog or a blank name stops here, before the service is called.
        if (string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            // The tab snapshot is taken only after the name is confirmed, so it reflects the tabs
            // that are open at that moment.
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
            // A null result means the service returned no session; the user is warned and the
            // window stays open.
            if (loaded is null)
            {
                MessageBox.Show(this, Themes.L.T("Win_WorkSession_LoadFailed", "세션을 불러올 수 없습니다."), "WorkSession",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The callback runs before Close, so a load that fails with an exception never reaches
            // Close and the window stays open.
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

        // Deletion goes ahead only after a Yes answer; No or closing the box keeps the session.
        var result = MessageBox.Show(this,
            Themes.L.F("Win_WorkSession_DeleteConfirm", "'{0}'을 삭제할까요?", ws.Name),
            Themes.L.T("Common_Confirm", "확인"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            await _svc.DeleteAsync(ws.Name);
            // The preview is cleared so the deleted session's tabs do not stay visible after it is
            // removed.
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

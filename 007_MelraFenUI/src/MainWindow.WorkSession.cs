/*
 * Handles work sessions, tool windows, the editor/result split and the user-work tree in the main
 * window. `CollectCurrentTabs` turns the query tabs into `TabState` records, and
 * `ApplyWorkSession` puts a saved session back into the editor. The result pane height is decided
 * by `ResultPaneLayoutPolicy`, clamped to the grid and kept in `_savedResultRowHeight`; that field
 * is shared by layout, tool-tab switching and splitter saving. Splitter drags and keys write the
 * user's height to `AppSettings`. The user-work handlers all go through `_workspace`, which
 * `InitWorkspace` creates; until then most handlers return early, and their exceptions end up in
 * the status bar.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using MelraFen.Core.Connection;
using MelraFen.UI.ViewModels;
using MelraFen.UI.Views;
using ICSharpCode.AvalonEdit;
using Serilog;

namespace MelraFen.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tool tabs are dropped by `OfType`. A null title becomes "탭" and null SQL becomes "", and the
    /// last two `TabState` fields are always 0 and empty. If `VM` or `QueryTabs` is null, the `?.`
    /// chain yields null and the `??` branch returns an empty read-only list.
    /// </summary>
    private IReadOnlyList<MelraFen.Core.Services.TabState> CollectCurrentTabs()
        => VM?.QueryTabs?.OfType<QueryTabViewModel>()
            .Select(t => new MelraFen.Core.Services.TabState(t.Title ?? "탭", t.SqlText ?? "", 0, string.Empty))
            .ToList().AsReadOnly()
            ?? Array.Empty<MelraFen.Core.Services.TabState>().ToList().AsReadOnly();

    /// <summary>
    /// Only the first saved tab is applied, and only its content, into whichever SQL tab is
    /// selected. Titles and the other saved tabs are ignored, and nothing changes when no SQL tab
    /// is selected.
    /// </summary>
    private void ApplyWorkSession(MelraFen.Core.Services.WorkSession session)
    {
        // A null session, null tab list or empty tab list leaves the editor untouched.
        if (session?.Tabs == null || !session.Tabs.Any()) return;
        var first = session.Tabs[0];
        if (VM?.SelectedSqlTab != null)
        {
            VM.SelectedSqlTab.SqlText = first.Content;
        }
    }

    #region features - ResultDiff / FoldingView / MultiPen

    private void ResultDiff_Click(object sender, RoutedEventArgs e)
    {
        // Left is the selected tab's result, right the result of the nearest other query tab that holds one.
        var tabs = VM.QueryTabs.OfType<QueryTabViewModel>().ToList();
        var left = VM.SelectedSqlTab;
        // When no tab is selected, distances are measured from index 0.
        int at = left is null ? 0 : tabs.IndexOf(left);
        // Example: with tabs 0..3, tab 2 selected and results in tabs 0 and 3, the distances are 2
        // and 1, so tab 3 is chosen. `OrderBy` is stable, so on a tie the lower index wins (tabs 1
        // and 3 around tab 2 give tab 1).
        var right = tabs.Where(t => t != left && t.ResultData is not null)
            .OrderBy(t => Math.Abs(tabs.IndexOf(t) - at)).FirstOrDefault();
        // Either side may be null when the tab has no result or no other tab holds one; both are
        // passed on unchanged.
        _tools.Open(() => new Views.ResultDiffWindow(new MelraFen.Core.Services.ResultDiffService(), left?.ResultData, right?.ResultData));
    }

    private void FoldingView_Toggle_Click(object sender, RoutedEventArgs e)
    {
        _editor.ToggleFolding();
    }

    private void MultiPen_Toggle_Click(object sender, RoutedEventArgs e)
    {
        _editor.ToggleMultiPen();
    }
    #endregion

    private void QueryTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // `SelectionChanged` bubbles up from selectors nested inside the tabs, so events whose
        // source is not `QueryTabControl` itself are ignored.
        if (!ReferenceEquals(e.Source, QueryTabControl)) return;
        _editor.WireCompletion();
        _editor.OnQueryTabChanged();

        bool isTool = VM.SelectedTab?.IsToolTab == true;
        ResultTabControl.Visibility = isTool ? Visibility.Collapsed : Visibility.Visible;
        if (isTool)
        {
            // The height is remembered only while it is positive. Moving from one tool tab to
            // another would otherwise overwrite the remembered height with the collapsed 0.
            if (EditorResultRow.Height.Value > 0)
                _savedResultRowHeight = EditorResultRow.Height;
            EditorResultRow.MinHeight = 0;
            EditorResultRow.Height = new GridLength(0);
            EditorSplitterRow.Height = new GridLength(0);
        }
        else
        {
            // These restore the minimum height and the 4 px splitter row that the tool-tab branch
            // zeroed.
            EditorResultRow.MinHeight = 80;
            EditorResultRow.Height   = _savedResultRowHeight;
            EditorSplitterRow.Height = new GridLength(4);
        }
    }

    private void OnFontsChangedForResultPane(object? sender, EventArgs e)
    {
        ApplyResultPaneHeight();
    }

    /// <summary>
    /// This is a one-shot handler. Before the first layout, `ActualHeight` is 0, so clamping would
    /// give a useless height. The handler unsubscribes after the first nonzero size; font changes
    /// call `ApplyResultPaneHeight` directly.
    /// </summary>
    private void OnEditorResultGridFirstSize(object sender, SizeChangedEventArgs e)
    {
        if (_resultPaneSized) return;
        if (EditorResultGrid.ActualHeight <= 0) return;
        _resultPaneSized = true;
        EditorResultGrid.SizeChanged -= OnEditorResultGridFirstSize;
        ApplyResultPaneHeight();
    }

    /// <summary>
    /// The policy picks a target from the UI scale percent and the saved pixel height, and that
    /// target is clamped to the current grid height. The result is stored in
    /// `_savedResultRowHeight` even while a tool tab is shown, so switching back to a query tab
    /// applies it.
    /// </summary>
    private void ApplyResultPaneHeight()
    {
        int uiScalePercent = Themes.FontManager.LoadSaved().Value.UiScalePercent;
        int saved = Settings.AppSettings.Instance.ResultPaneHeightPx;
        Core.Ui.ResultPaneHeight target = Core.Ui.ResultPaneLayoutPolicy.Decide(uiScalePercent, saved);

        double available = EditorResultGrid.ActualHeight;
        double height = Core.Ui.ResultPaneLayoutPolicy.ClampToViewport(target.Px, available);
        GridLength newHeight = new GridLength(height);
        _savedResultRowHeight = newHeight;
        // While a tool tab is selected, the row stays collapsed; only the remembered height
        // changes.
        if (VM.SelectedTab?.IsToolTab == true) return;
        EditorResultRow.Height = newHeight;
    }

    private void EditorResultSplitter_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        // -1 marks "no drag in progress" and is reset when the drag completes.
        _dragStartResultPx = EditorResultRow.Height.Value;
    }

    private void EditorResultSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        double beforePx = _dragStartResultPx;
        _dragStartResultPx = -1;
        if (e.Canceled) return;
        // A movement under 1 px counts as a click and is not saved; for example, 240 to 240.4 is
        // skipped. A non-positive start height always falls through to the save.
        if (beforePx > 0 && Math.Abs(EditorResultRow.Height.Value - beforePx) < 1) return;
        SaveResultPaneHeightFromUser();
    }

    private void EditorResultSplitter_KeyUp(object sender, KeyEventArgs e)
    {
        // Only these navigation keys lead to a save; any other key released on the splitter
        // returns.
        switch (e.Key)
        {
            case Key.Up:
            case Key.Down:
            case Key.PageUp:
            case Key.PageDown:
            case Key.Home:
            case Key.End:
                break;
            default:
                return;
        }

        SaveResultPaneHeightFromUser();
    }

    /// <summary>
    /// Saving is skipped for tool tabs and for NaN or non-positive heights. It is also skipped when
    /// the normalized value is not positive or already equals the stored setting, so repeated key
    /// presses do not rewrite the settings file.
    /// </summary>
    private void SaveResultPaneHeightFromUser()
    {
        if (VM.SelectedTab?.IsToolTab == true) return;
        double currentPx = EditorResultRow.Height.Value;
        if (double.IsNaN(currentPx) || currentPx <= 0) return;
        // The height is rounded first, so 237.6 becomes 238, then passed through `NormalizeSaved`;
        // its out value is discarded.
        int stored = Core.Ui.ResultPaneLayoutPolicy.NormalizeSaved((int)Math.Round(currentPx), out _);
        if (stored <= 0) return;
        if (Settings.AppSettings.Instance.ResultPaneHeightPx == stored) return;

        // The in-memory setting and `_savedResultRowHeight` are updated before `Save`, so they
        // keep the new value even when writing to disk fails.
        _savedResultRowHeight = new GridLength(stored);

        Settings.AppSettings.Instance.ResultPaneHeightPx = stored;
        if (!Settings.AppSettings.Instance.Save())
        {
            VM.StatusBar = Themes.L.F("Status_SettingsSaveFailed", "설정을 저장하지 못했습니다: {0}", Settings.AppSettings.Instance.LastSaveError ?? "");
            return;
        }
        VM.StatusBar = Themes.L.T("Status_ResultPaneHeightRemembered", "결과 칸 크기를 기억했어요. 이제 글자 배율을 바꿔도 이 크기를 지켜요.");

    }

    private void AlertStream_Click(object sender, RoutedEventArgs e)
    {
        // AlertStream and BindSpy pass a feature to `_tools.Open`. Lambdas that take `s` forward
        // it to the window constructor.
        _tools.Open(s => new Views.AlertStreamWindow(new Core.Services.AlertStreamService(), s),
            feature: Core.Capabilities.AppFeature.AlertStream);
    }

    private void SmartSeed_Click(object sender, RoutedEventArgs e)
    {
        _tools.Open(s => new Views.SmartSeedWindow(new Core.Services.SmartSeedService(), s));
    }

    private void SensitiveShield_Click(object sender, RoutedEventArgs e)
    {
        _tools.Open(s => new Views.SensitiveShieldWindow(new Core.Services.SensitiveShieldService(), s));
    }

    private void SnippetVault_Click(object sender, RoutedEventArgs e)
    {
        // The snippet window gets the editor's insert action from `TryGetInsertTextAction`, which
        // may not yield one.
        _tools.Open(() => new Views.SnippetVaultWindow(
            new Core.Services.SnippetVaultService(), _editor.TryGetInsertTextAction()));
    }

    private void QueryNote_Click(object sender, RoutedEventArgs e)
    {
        _tools.Open(() => new Views.QueryNoteWindow(new Core.Services.QueryNoteService()));
    }

    private void BindSpy_Click(object sender, RoutedEventArgs e)
    {
        _tools.Open(s => new Views.BindSpyWindow(new Core.Services.BindSpyService(), s),
            feature: Core.Capabilities.AppFeature.BindSpy);
    }

    private void Tutorial_Toggle_Click(object sender, RoutedEventArgs e)
    {
        Tutorial.TutorialState.Instance.Toggle();
        // The header is read after `Toggle`, so it shows the new state.
        MenuTutorialToggle.Header = Tutorial.TutorialState.Instance.IsEnabled
            ? Themes.L.T("Menu_Tutorial_Active", "튜토리얼 끄기 (F1) [활성]")
            : Themes.L.T("Menu_Tutorial_Off", "튜토리얼 켜기/끄기 (F1)");
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
    }

    #region WorkspaceTree / WorkspaceMetaForm (문서함)
    /// <summary>
    /// Because this is `async void`, every exception is caught here and shown in the status bar.
    /// `_workspace` is assigned before `ReloadAsync`, so it stays set even if the reload throws.
    /// </summary>
    private async void InitWorkspace()
    {
        try
        {
            _workspace = new Controllers.WorkspaceController(WorkspaceTreeView);
            await _workspace.ReloadAsync();
            var notice = _workspace.LastLoadNotice;
            if (!string.IsNullOrEmpty(notice)) VM.StatusBar = notice;
            UpdateWsEmptyHint();
        }
        catch (Exception ex)
        {
            VM.StatusBar = Themes.L.F("Ws_Error", "사용자 작업 불러오기 실패: {0}", ex.Message);
        }
    }

    private void UpdateWsEmptyHint()
    {
        // The empty hint shows when there is no controller or the tree has no root nodes.
        bool hasAny = _workspace != null && _workspace.Roots.Count > 0;
        WsEmptyHint.Visibility = hasAny ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void WsNewFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_workspace == null) return;
        string? name = Helpers.InputDialog.Show(this,
            Themes.L.T("Ws_Prompt_FolderName", "폴더 이름을 입력하세요:"),
            Themes.L.T("Ws_Title_NewFolder", "새 폴더"));
        // A null or blank name does nothing; a valid name is trimmed before it is added.
        if (string.IsNullOrWhiteSpace(name)) return;
        try { await _workspace.AddFolderAsync(name.Trim()); UpdateWsEmptyHint(); }
        catch (Exception ex) { VM.StatusBar = Themes.L.F("Ws_Error", "사용자 작업 오류: {0}", ex.Message); }
    }

    private async void WsNewWork_Click(object sender, RoutedEventArgs e)
    {
        if (_workspace == null) return;
        string? name = Helpers.InputDialog.Show(this,
            Themes.L.T("Ws_Prompt_WorkTitle", "작업 제목을 입력하세요:"),
            Themes.L.T("Ws_Title_NewWork", "새 작업"));
        if (string.IsNullOrWhiteSpace(name))
        {
            // A null result gets no message, but a blank entry is told that a title is required.
            if (name != null) VM.StatusBar = Themes.L.T("Ws_NeedTitle", "작업 제목이 필요해요.");
            return;
        }
        try { await _workspace.AddWorkAsync(name.Trim()); UpdateWsEmptyHint(); }
        catch (Exception ex) { VM.StatusBar = Themes.L.F("Ws_Error", "사용자 작업 오류: {0}", ex.Message); }
    }

    private async void WsRename_Click(object sender, RoutedEventArgs e)
    {
        var node = _workspace?.Selected;
        if (node == null) return;
        string? newName = Helpers.InputDialog.Show(this,
            Themes.L.T("Ws_Prompt_Rename", "새 이름을 입력하세요:"),
            Themes.L.T("Ws_Title_Rename", "이름 변경"),
            node.Name);
        if (string.IsNullOrWhiteSpace(newName)) return;
        try { await _workspace.RenameAsync(node, newName.Trim()); }
        catch (Exception ex) { VM.StatusBar = Themes.L.F("Ws_Error", "사용자 작업 오류: {0}", ex.Message); }
    }

    private async void WsDelete_Click(object sender, RoutedEventArgs e)
    {
        var node = _workspace?.Selected;
        if (node == null) return;
        var confirm = System.Windows.MessageBox.Show(this,
            Themes.L.F("Ws_DeleteConfirm", "'{0}' 을(를) 삭제할까요? 되돌릴 수 없어요.", node.Name),
            Themes.L.T("Ws_Title_Delete", "삭제"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        try
        {
            await _workspace.DeleteAsync(node);
            // The meta form is hidden because it may still be bound to the deleted node.
            WsMetaForm.Visibility = Visibility.Collapsed;
            UpdateWsEmptyHint();
        }
        catch (Exception ex) { VM.StatusBar = Themes.L.F("Ws_Error", "사용자 작업 오류: {0}", ex.Message); }
    }

    private async void WsOpenInEditor_Click(object sender, RoutedEventArgs e)
    {
        await OpenSelectedWorkInEditorAsync();
    }

    private async void WsTree_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // 더블클릭으로 즉시 편집기에 로드.
        if (_workspace?.Selected is { IsWork: true })
            await OpenSelectedWorkInEditorAsync();
    }

    private async System.Threading.Tasks.Task OpenSelectedWorkInEditorAsync()
    {
        var work = _workspace?.Selected;
        if (work == null || !work.IsWork)
        {
            VM.StatusBar = Themes.L.T("Ws_SelectWorkFirst", "먼저 작업을 선택하세요.");
            return;
        }
        try
        {
            string sql = await _workspace!.ReadSqlAsync(work);
            // The work's SQL opens in a new tab, with the work's `Id` passed along with its name.
            _editor.NewTab(sql, work.Name, work.Id);
        }
        catch (Exception ex)
        {
            VM.StatusBar = Themes.L.F("Ws_Error", "사용자 작업 오류: {0}", ex.Message);
        }
    }

    private async void WsSaveCurrentSql_Click(object sender, RoutedEventArgs e)
    {
        if (_workspace == null)
        {
            VM.StatusBar = Themes.L.T("Ws_Error_NotReady", "사용자 작업 저장소가 아직 준비되지 않았어요.");
            return;
        }
        var tab = VM.SelectedSqlTab;
        string? sql = tab?.SqlText;
        if (tab == null || string.IsNullOrWhiteSpace(sql))
        {
            VM.StatusBar = Themes.L.T("Ws_NoEditorSql", "편집기에 저장할 SQL 이 없어요.");
            return;
        }
        // The save targets the work selected in the tree, not the tab's own link. When no work is
        // selected the id is null, and `SaveSqlIntoWorkspaceAsync` asks for a title.
        var selectedWork = _workspace.Selected is { IsWork: true } w ? w : null;
        await SaveSqlIntoWorkspaceAsync(tab, sql,
            new Core.Workspace.SaveRoute(Core.Workspace.SaveTargetKind.Work, selectedWork?.Id, selectedWork?.Name));
    }

    /// <summary>
    /// 편집기 SQL 을 사용자 작업에 저장한다 — 경로가 가리키는 작업이 있으면 그 작업에, 없으면 제목을 물어 새 작업을 만든다.
    /// 같은 폴더에 같은 제목의 작업이 있으면 새로 만들지 않고 그 작업에 덮어쓸지 묻는다.
    /// 저장한 뒤에는 탭을 그 작업에 이어 두고 변경 표시를 지운다.
    /// </summary>
    private async System.Threading.Tasks.Task SaveSqlIntoWorkspaceAsync(QueryTabViewModel tab, string sql, Core.Workspace.SaveRoute route)
    {
        if (_workspace == null)
        {
            VM.StatusBar = Themes.L.T("Ws_Error_NotReady", "사용자 작업 저장소가 아직 준비되지 않았어요.");
            return;
        }
        try
        {
            // When no work matches the route's id, a title is asked for instead.
            var target = _workspace.FindWorkById(route.WorkId);
            bool created = false;
            if (target == null)
            {
                string? title = Helpers.InputDialog.Show(this,
                    Themes.L.T("Ws_Prompt_WorkTitle", "작업 제목을 입력하세요:"),
                    Themes.L.T("Ws_Title_NewWork", "새 작업"),
                    tab.Title);
                if (string.IsNullOrWhiteSpace(title))
                {
                    if (title != null) VM.StatusBar = Themes.L.T("Ws_NeedTitle", "작업 제목이 필요해요.");
                    return;
                }
                title = title.Trim();
                // The duplicate check runs only on the new-title path. Choosing overwrite writes
                // into the existing work rather than creating a second one.
                var duplicate = _workspace.FindDuplicateWorkInTargetFolder(title);
                if (duplicate != null)
                {
                    bool overwrite = Helpers.ChoiceDialog.Confirm(this,
                        Themes.L.T("Ws_Title_NewWork", "새 작업"),
                        Themes.L.F("Ws_Duplicate_Confirm", "같은 폴더에 '{0}' 작업이 이미 있어요. 그 작업에 덮어쓸까요? 지금 내용은 「저장 되돌리기」로 돌아갈 수 있어요.", duplicate.Name),
                        Themes.L.T("Ws_Duplicate_Overwrite", "덮어쓰기"), Themes.L.T("Common_Cancel", "취소"));
                    if (!overwrite) return;
                    target = duplicate;
                }
                else
                {
                    // The new work is created with the SQL already in it, and `created` skips a
                    // second write.
                    target = await _workspace.AddWorkAsync(title, sql);
                    created = true;
                    UpdateWsEmptyHint();
                }
            }
            // Trace: if the route id matches, the SQL is written to that work. If the title
            // matches a duplicate, the SQL is written to the duplicate. If the title is new, the
            // work is created with the SQL and not written again.
            if (!created)
                await _workspace.SaveSqlToWorkAsync(target, sql);
            // The tab is linked and marked saved only after a successful write. On an exception,
            // both are left as they were.
            tab.WorkspaceWorkId = target.Id;
            tab.MarkSaved();
            VM.StatusBar = Themes.L.F("Ws_Saved", "사용자 작업에 저장했어요: {0}", target.Name);
        }
        catch (Exception ex)
        {
            VM.StatusBar = Themes.L.F("Ws_Error", "사용자 작업 오류: {0}", ex.Message);
        }
    }

    private async void WsUndoSave_Click(object sender, RoutedEventArgs e)
    {
        if (_workspace == null)
        {
            VM.StatusBar = Themes.L.T("Ws_Error_NotReady", "사용자 작업 저장소가 아직 준비되지 않았어요.");
            return;
        }
        var work = _workspace.Selected;
        if (work == null || !work.IsWork)
        {
            VM.StatusBar = Themes.L.T("Ws_UndoSave_PickWork", "되돌릴 작업을 먼저 골라 주세요.");
            return;
        }
        // This pre-check avoids a needless dialog. `RestorePreviousSqlAsync` can still return
        // false, which gives the same "nothing to undo" message.
        if (!_workspace.HasPreviousSql(work))
        {
            VM.StatusBar = Themes.L.F("Ws_UndoSave_None", "'{0}' 에는 되돌릴 직전 내용이 없어요.", work.Name);
            return;
        }

        bool ok = MelraFen.UI.Helpers.ChoiceDialog.Confirm(this,
            Themes.L.T("Ws_UndoSave_Title", "저장 되돌리기"),
            Themes.L.F("Ws_UndoSave_Confirm", "'{0}' 을(를) 직전 내용으로 되돌릴까요? 지금 내용은 다시 되돌릴 수 있게 남겨 둬요.", work.Name),
            Themes.L.T("Ws_UndoSave_Do", "되돌리기"), Themes.L.T("Common_Cancel", "취소"));
        if (!ok) return;

        try
        {
            bool restored = await _workspace.RestorePreviousSqlAsync(work);
            VM.StatusBar = restored
                ? Themes.L.F("Ws_UndoSave_Done", "직전 내용으로 되돌렸어요: {0}", work.Name)
                : Themes.L.F("Ws_UndoSave_None", "'{0}' 에는 되돌릴 직전 내용이 없어요.", work.Name);
        }
        catch (Exception ex)
        {
            VM.StatusBar = Themes.L.F("Ws_Error", "사용자 작업 오류: {0}", ex.Message);
        }
    }

    private async void WsRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (_workspace == null) { return; }
        try
        {
            await _workspace.ReloadAsync();
            var notice = _workspace.LastLoadNotice;
            if (!string.IsNullOrEmpty(notice)) VM.StatusBar = notice;
            // The meta form is hidden after a reload; selecting a work in the tree shows it again.
            WsMetaForm.Visibility = Visibility.Collapsed;
            UpdateWsEmptyHint();
        }
        catch (Exception ex) { VM.StatusBar = Themes.L.F("Ws_Error", "사용자 작업 오류: {0}", ex.Message); }
    }

    private void WsTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // The form is bound to the node only for works; anything else unbinds and hides it.
        if (e.NewValue is ViewModels.WorkspaceNodeVm node && node.IsWork)
        {
            WsMetaForm.DataContext = node;
            WsMetaForm.Visibility = Visibility.Visible;
        }
        else
        {
            WsMetaForm.DataContext = null;
            WsMetaForm.Visibility = Visibility.Collapsed;
        }
    }

    private async void WsMeta_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_workspace == null) return;
        if (sender is TextBox tb)
        {
            // This forces the text box binding to write its text into the bound node first, so
            // `SaveAsync` persists the edited value. Every focus loss saves the whole workspace,
            // even when nothing changed.
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
        try { await _workspace.SaveAsync(); }
        catch (Exception ex) { VM.StatusBar = Themes.L.F("Ws_Error", "사용자 작업 오류: {0}", ex.Message); }
    }
    #endregion
}

/*
 * Manages a list of saved SQL snippets. It loads or searches them through the vault service and
 * shows them in a list. The user can add, edit or delete a snippet, or hand its SQL to an editor
 * callback. Selecting a list item copies it into the title, tags and SQL boxes, and Edit and
 * Delete act on that selection. Every service call shares one cancellation source that is
 * cancelled when the window closes, and each change is followed by a reload of the full list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelraFen.Core.Services;
using MelraFen.UI.Themes;
using MelraFen.UI.Tutorial;

namespace MelraFen.UI.Views;

public partial class SnippetVaultWindow : Window
{
    private readonly ISnippetVaultService _svc;
    private readonly Action<string>? _insertToEditor;
    /// <summary>
    /// Shared by all service calls and cancelled in OnClosed, so pending loads and saves stop with
    /// the window.
    /// </summary>
    private CancellationTokenSource _cts = new();

    public SnippetVaultWindow(ISnippetVaultService svc, Action<string>? insertToEditor = null)
    {
        InitializeComponent();
        _svc = svc;
        _insertToEditor = insertToEditor;
        // The XAML also wires Loaded to this handler, so with this line it runs twice per load:
        // two refreshes, but still one OnChanged subscription.
        Loaded += Window_Loaded;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
        TutorialController.Instance.Show(this, "snippet-vault");
        // The handler is removed in OnClosed, so the tutorial state keeps no reference to this
        // window after it closes.
        TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
        TutorialState.Instance.OnChanged += TutorialState_OnChanged;
    }

    /// <summary>
    /// Re-shows this window's tutorial each time the shared tutorial state changes.
    /// </summary>
    private void TutorialState_OnChanged(object? sender, EventArgs e) =>
        TutorialController.Instance.Show(this, "snippet-vault");

    /// <summary>
    /// An empty keyword lists every snippet, and anything else goes to the search. All exceptions
    /// are caught here and shown in the status bar, so callers carry on after a failed reload with
    /// the list left as it was.
    /// </summary>
    private async Task RefreshAsync(string keyword = "")
    {
        try
        {
            IReadOnlyList<SnippetRecord> list = string.IsNullOrEmpty(keyword)
                ? await _svc.GetAllAsync(_cts.Token)
                : await _svc.SearchAsync(keyword, _cts.Token);
            SnippetList.ItemsSource = list;
            StatusText.Text = L.F("Win_SnippetVault_Count", "{0}개 스니펫", list.Count);
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    /// <summary>
    /// Trimming means a search box holding only spaces lists all snippets.
    /// </summary>
    private async void Search_Click(object sender, RoutedEventArgs e)
        => await RefreshAsync(SearchBox.Text.Trim());

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        string title = TitleBox.Text.Trim();
        string sql = SqlBox.Text.Trim();
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(sql))
        {
            StatusText.Text = L.T("Win_SnippetVault_NeedTitleSql", "제목과 SQL을 입력하세요.");
            return;
        }
        try
        {
            // A new Id is 32 hex digits with no dashes (Guid format N), and CreatedAt is local
            // time.
            var rec = new SnippetRecord(
                Id: Guid.NewGuid().ToString("N"),
                Title: title,
                Tags: TagsBox.Text.Trim(),
                SqlText: sql,
                CreatedAt: DateTime.Now);
            await _svc.SaveAsync(rec, _cts.Token);
            await RefreshAsync();
            // Clearing the selection raises SelectionChanged, but that handler ignores null, so
            // the emptied boxes stay empty.
            ClearForm();
            StatusText.Text = L.T("Common_Saved", "저장되었습니다.");
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (SnippetList.SelectedItem is not SnippetRecord selected)
        {
            StatusText.Text = L.T("Common_PickToEdit", "수정할 항목을 선택하세요.");
            return;
        }
        string title = TitleBox.Text.Trim();
        string sql = SqlBox.Text.Trim();
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(sql))
        {
            StatusText.Text = L.T("Win_SnippetVault_NeedTitleSql", "제목과 SQL을 입력하세요.");
            return;
        }
        try
        {
            // The with copy keeps the selected snippet's Id and CreatedAt; only title, tags and
            // SQL take the form's values.
            var updated = selected with { Title = title, Tags = TagsBox.Text.Trim(), SqlText = sql };
            await _svc.SaveAsync(updated, _cts.Token);
            await RefreshAsync();
            // Unlike Add and Delete, the form is not cleared, so the edited values stay in the
            // boxes.
            StatusText.Text = L.T("Common_Updated", "수정되었습니다.");
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SnippetList.SelectedItem is not SnippetRecord selected)
        {
            StatusText.Text = L.T("Common_PickToDelete", "삭제할 항목을 선택하세요.");
            return;
        }
        // Any answer other than Yes leaves the snippet in place.
        if (MessageBox.Show(this,
                L.F("Common_DeleteConfirm", "'{0}'을 삭제하시겠습니까?", selected.Title),
                L.T("Common_DeleteConfirmTitle", "삭제 확인"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await _svc.DeleteAsync(selected.Id, _cts.Token);
            await RefreshAsync();
            ClearForm();
            StatusText.Text = L.T("Common_Deleted", "삭제되었습니다.");
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        if (SnippetList.SelectedItem is not SnippetRecord selected)
        {
            StatusText.Text = L.T("Win_SnippetVault_PickToInsert", "넣을 항목을 골라 주세요.");
            return;
        }
        // The SQL is passed on only when a callback was given to the constructor.
        _insertToEditor?.Invoke(selected.SqlText);
        StatusText.Text = L.T("Win_SnippetVault_Inserted", "편집기에 넣었어요.");
    }

    private void SnippetList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Only a real selection fills the form; when the selection becomes null the boxes keep
        // their text.
        if (SnippetList.SelectedItem is SnippetRecord r)
        {
            TitleBox.Text = r.Title;
            TagsBox.Text = r.Tags;
            SqlBox.Text = r.SqlText;
        }
    }

    private void ClearForm()
    {
        TitleBox.Text = TagsBox.Text = SqlBox.Text = "";
        SnippetList.SelectedItem = null;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
        // Cancel runs before Dispose so in-flight service calls see the cancellation on the token
        // they were given.
        _cts.Cancel();
        _cts.Dispose();
        base.OnClosed(e);
    }
}

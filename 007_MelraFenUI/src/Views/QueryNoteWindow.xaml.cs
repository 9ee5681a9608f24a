using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelraFen.Core.Services;
using MelraFen.UI.Themes;
using MelraFen.UI.Tutorial;

namespace MelraFen.UI.Views;

/// <summary>쿼리 노트 창 — 쿼리에 대한 메모를 제목·태그로 보관하고 검색합니다.</summary>
public partial class QueryNoteWindow : Window
{
    private readonly IQueryNoteService _svc;
    /// <summary>
    /// Shared by every service call in this window and cancelled once in OnClosed.
    /// </summary>
    private CancellationTokenSource _cts = new();

    public QueryNoteWindow(IQueryNoteService svc)
    {
        InitializeComponent();
        _svc = svc;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
        TutorialController.Instance.Show(this, "query-note");
        // Removing the handler before adding it keeps a repeated Loaded from subscribing it twice.
        TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
        TutorialState.Instance.OnChanged += TutorialState_OnChanged;
    }

    private void TutorialState_OnChanged(object? sender, EventArgs e) =>
        TutorialController.Instance.Show(this, "query-note");

    /// <summary>
    /// An empty keyword lists everything; any other text goes through the service search. Errors
    /// only show in the status line, leaving the previous list in place.
    /// </summary>
    private async Task RefreshAsync(string keyword = "")
    {
        try
        {
            // A blank keyword never reaches SearchAsync. An empty string means "list all".
            IReadOnlyList<QueryNote> list = string.IsNullOrEmpty(keyword)
                ? await _svc.GetAllAsync(_cts.Token)
                : await _svc.SearchAsync(keyword, _cts.Token);
            NoteList.ItemsSource = list;
            StatusText.Text = L.F("Win_QueryNote_Count", "{0}개 노트", list.Count);
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    /// <summary>
    /// The text is trimmed, so a search box holding only spaces lists every note.
    /// </summary>
    private async void Search_Click(object sender, RoutedEventArgs e)
        => await RefreshAsync(SearchBox.Text.Trim());

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        string title = TitleBox.Text.Trim();
        string content = ContentBox.Text.Trim();
        // Title and content must both be non-empty after trimming. Tags may be empty.
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(content))
        {
            StatusText.Text = L.T("Win_QueryNote_NeedTitleContent", "제목과 내용을 입력하세요.");
            return;
        }
        // On failure the form keeps its text, because ClearForm runs only after a successful save.
        try
        {
            // A new note gets a 32-hex-digit id without dashes ("N" format) and the local creation
            // time.
            var note = new QueryNote(
                Id: Guid.NewGuid().ToString("N"),
                Title: title,
                Content: content,
                Tags: TagsBox.Text.Trim(),
                CreatedAt: DateTime.Now);
            await _svc.SaveAsync(note, _cts.Token);
            // The list is reloaded before the form is cleared. ClearForm then empties the boxes
            // and drops the selection.
            await RefreshAsync();
            ClearForm();
            StatusText.Text = L.T("Common_Saved", "저장되었습니다.");
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (NoteList.SelectedItem is not QueryNote selected)
        {
            StatusText.Text = L.T("Common_PickToEdit", "수정할 항목을 선택하세요.");
            return;
        }
        string title = TitleBox.Text.Trim();
        string content = ContentBox.Text.Trim();
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(content))
        {
            StatusText.Text = L.T("Win_QueryNote_NeedTitleContent", "제목과 내용을 입력하세요.");
            return;
        }
        try
        {
            // The copy keeps Id and CreatedAt, so SaveAsync replaces the selected note.
            var updated = selected with { Title = title, Tags = TagsBox.Text.Trim(), Content = content };
            await _svc.SaveAsync(updated, _cts.Token);
            await RefreshAsync();
            StatusText.Text = L.T("Common_Updated", "수정되었습니다.");
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (NoteList.SelectedItem is not QueryNote selected)
        {
            StatusText.Text = L.T("Common_PickToDelete", "삭제할 항목을 선택하세요.");
            return;
        }
        // Any answer other than Yes, including closing the box, cancels the delete.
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

    private void NoteList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // When the selection becomes null, the boxes keep their text. ClearForm empties them
        // itself.
        if (NoteList.SelectedItem is QueryNote n)
        {
            TitleBox.Text = n.Title;
            TagsBox.Text = n.Tags;
            ContentBox.Text = n.Content;
        }
    }

    private void ClearForm()
    {
        // The chained assignment sets all three boxes to an empty string.
        TitleBox.Text = TagsBox.Text = ContentBox.Text = "";
        NoteList.SelectedItem = null;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // TutorialState outlives this window, so the handler is removed here. Otherwise it would
        // keep calling Show on a closed window.
        TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
        // Cancel comes before Dispose because a disposed source cannot be cancelled.
        _cts.Cancel();
        _cts.Dispose();
        base.OnClosed(e);
    }
}

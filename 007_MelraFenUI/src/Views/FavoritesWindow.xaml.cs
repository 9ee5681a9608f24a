/*
 * Lets the user browse, search, add, annotate, delete and copy saved SQL favorites, and pick one
 * to hand back to the caller. Every change goes through the repository and is followed by Reload,
 * which re-reads all favorites newest first and reapplies the current search text, so the list
 * matches stored data. The SQL passed to the constructor is used only when adding. A chosen
 * favorite comes back through LoadedSql with DialogResult set to true.
 */
using MelraFen.Core;
using MelraFen.Core.Models;
using System.Windows;
using System.Windows.Controls;
using MelraFen.UI.Helpers;

namespace MelraFen.UI.Views;

public partial class FavoritesWindow : Window
{
    private readonly FavoriteRepository _repo = new();
    /// <summary>
    /// Sorted snapshot from the last Reload; ApplyFilter builds subsets from it instead of
    /// re-reading the repository.
    /// </summary>
    private List<SqlFavorite> _all = new();
    private string? _currentSql;

    /// <summary>
    /// Set only by LoadToEditor; stays null when the window closes any other way.
    /// </summary>
    public string? LoadedSql { get; private set; }

    public FavoritesWindow(string? currentSql = null)
    {
        InitializeComponent();
        _currentSql = currentSql;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        UI.Helpers.WindowHelper.FitToScreen(this);
        Reload();
    }

    private void Reload()
    {
        _all = _repo.Load().OrderByDescending(f => f.CreatedAt).ToList();
        ApplyFilter(SearchBox.Text);
    }

    private void ApplyFilter(string? text)
    {
        // Blank or whitespace search shows every favorite. Otherwise a favorite matches when the
        // text appears, ignoring case, in its name, tag or SQL; for example, "select" matches SQL
        // containing "SELECT".
        var filtered = string.IsNullOrWhiteSpace(text)
            ? _all
            : _all.Where(f => f.Name.Contains(text, System.StringComparison.OrdinalIgnoreCase)
                           || f.Tag.Contains(text, System.StringComparison.OrdinalIgnoreCase)
                           || f.Sql.Contains(text, System.StringComparison.OrdinalIgnoreCase))
                  .ToList();

        FavoriteList.ItemsSource = filtered;
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
        => ApplyFilter(SearchBox.Text);

    private void FavoriteList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FavoriteList.SelectedItem is not SqlFavorite fav) return;
        PreviewName.Text = fav.Name;
        PreviewDesc.Text = fav.Description;
        PreviewSql.Text  = fav.Sql;
        // The editors are filled along with the preview so SaveMeta edits the favorite that is
        // shown.
        TagBox.Text      = fav.Tag;
        DescBox.Text     = fav.Description;
    }

    private void AddFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_currentSql))
        {
            MessageBox.Show(this, UI.Themes.L.T("Win_Favorites_NoSqlInEditor_Message", "에디터에 SQL이 없습니다."), UI.Themes.L.T("Dlg_AddFavorite_Title", "즐겨찾기 추가"));
            return;
        }
        var name = InputDialog.Show(this, UI.Themes.L.T("Dlg_AddFavorite_PromptShort", "즐겨찾기 이름:"), UI.Themes.L.T("Dlg_AddFavorite_Title", "즐겨찾기 추가"));
        if (string.IsNullOrWhiteSpace(name)) return;

        // New entries get the same default tag SaveMeta falls back to, and CreatedAt puts them at
        // the top after Reload.
        _repo.Add(new SqlFavorite { Name = name.Trim(), Tag = "기본", Sql = _currentSql!, CreatedAt = System.DateTime.Now });
        Reload();
    }

    private void DeleteFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (FavoriteList.SelectedItem is not SqlFavorite fav) return;
        if (MessageBox.Show(this, UI.Themes.L.F("Common_DeleteConfirm", "'{0}'을 삭제하시겠습니까?", fav.Name),
            UI.Themes.L.T("Common_DeleteConfirmTitle", "삭제 확인"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        _repo.Delete(fav.Id);
        Reload();
        // Only the preview is cleared; the tag and description editors keep the deleted favorite's
        // values.
        PreviewName.Text = PreviewDesc.Text = PreviewSql.Text = "";
    }

    private void SaveMeta_Click(object sender, RoutedEventArgs e)
    {
        if (FavoriteList.SelectedItem is not SqlFavorite fav) return;
        // A blank tag reverts to the default tag, and the selected object is changed in place
        // before Update stores it.
        fav.Tag         = TagBox.Text.Trim().Length > 0 ? TagBox.Text.Trim() : "기본";
        fav.Description = DescBox.Text.Trim();
        _repo.Update(fav);
        Reload();
    }

    private void CopyFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(PreviewSql.Text))
            Clipboard.SetText(PreviewSql.Text);
    }

    private void LoadToEditor_Click(object sender, RoutedEventArgs e)
    {
        if (FavoriteList.SelectedItem is not SqlFavorite fav) return;
        LoadedSql     = fav.Sql;
        // A caller using ShowDialog gets true back and can then read LoadedSql.
        DialogResult  = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * Lists the results stored by IResultVaultService, previews the selected one, and deletes entries
 * or shows their SQL. Each SavedResult is wrapped in a SavedResultRow for binding, which adds a
 * one-line SQL preview. Selecting a row and pressing Load both call LoadDataAsync and fill
 * PreviewGrid. Deleting clears the preview and reloads the list. Handlers are async void, so each
 * one catches its own exceptions and reports them in StatusText.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

/// <summary>영구 Result Vault 창.</summary>
public partial class ResultVaultWindow : Window
{
    private readonly IResultVaultService _svc;
    private IReadOnlyList<SavedResultRow> _items = Array.Empty<SavedResultRow>();

    public ResultVaultWindow(IResultVaultService svc)
    {
        InitializeComponent();
        _svc = svc;
    }

    /// <summary>
    /// RefreshListAsync catches its own errors, so this async void handler cannot throw into the
    /// dispatcher.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshListAsync();
    }

    private async Task RefreshListAsync()
    {
        StatusText.Text = "목록 불러오는 중...";
        try
        {
            var results = await _svc.ListAsync();
            // The list is replaced as a whole snapshot on each refresh, and ListGrid is rebound to
            // the new list.
            _items = results.Select(r => new SavedResultRow(r)).ToList().AsReadOnly();
            ListGrid.ItemsSource = _items;
            StatusText.Text = $"{_items.Count}개 결과 저장됨";
        }
        catch (Exception ex)
        {
            StatusText.Text = "오류: " + ex.Message;
        }
    }

    private async void ListGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var row = ListGrid.SelectedItem as SavedResultRow;
        // A null selection, such as the one left after a refresh rebinds ListGrid, leaves the
        // current preview as it is.
        if (row == null) return;
        StatusText.Text = "미리보기 로드 중...";
        try
        {
            var data = await _svc.LoadDataAsync(row.Id);
            // A null result clears the preview grid, and the status then reads "no data".
            PreviewGrid.ItemsSource = data?.DefaultView;
            StatusText.Text = data != null ? $"{data.Rows.Count}행 미리보기" : "데이터 없음";
        }
        catch (Exception ex)
        {
            StatusText.Text = "오류: " + ex.Message;
        }
    }

    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        var row = ListGrid.SelectedItem as SavedResultRow;
        if (row == null)
        {
            StatusText.Text = "결과를 선택하세요.";
            return;
        }

        StatusText.Text = "데이터 로드 중...";
        try
        {
            var data = await _svc.LoadDataAsync(row.Id);
            PreviewGrid.ItemsSource = data?.DefaultView;
            StatusText.Text = data != null ? $"로드 완료: {data.Rows.Count}행" : "데이터 없음";
        }
        catch (Exception ex)
        {
            StatusText.Text = "오류: " + ex.Message;
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        var row = ListGrid.SelectedItem as SavedResultRow;
        if (row == null)
        {
            StatusText.Text = "삭제할 결과를 선택하세요.";
            return;
        }

        var confirm = MessageBox.Show(
            $"'{row.Name}' 결과를 삭제하시겠습니까?",
            "삭제 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes cancels, including closing the message box.
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            await _svc.DeleteAsync(row.Id);
            // The preview is cleared because it may have shown the row that was just deleted.
            PreviewGrid.ItemsSource = null;
            await RefreshListAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "오류: " + ex.Message;
        }
    }

    private void ViewSql_Click(object sender, RoutedEventArgs e)
    {
        var row = ListGrid.SelectedItem as SavedResultRow;
        if (row == null)
        {
            StatusText.Text = "SQL을 볼 결과를 선택하세요.";
            return;
        }

        MessageBox.Show(row.Sql, $"SQL — {row.Name}", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// A read-only binding row whose values are copied from a SavedResult when it is constructed.
    /// </summary>
    private sealed class SavedResultRow
    {
        public SavedResultRow(SavedResult r)
        {
            Id = r.Id;
            Name = r.Name;
            Sql = r.Sql;
            SavedAt = r.SavedAt;
            RowCount = r.RowCount;
            // SQL longer than 60 characters is cut to 60 and given "…", so 100 characters give 60
            // plus the ellipsis. Only '\n' is turned into a space.
            SqlPreview = r.Sql.Length > 60 ? r.Sql[..60].Replace('\n', ' ') + "…" : r.Sql.Replace('\n', ' ');
        }
        public string Id { get; }
        public string Name { get; }
        public string Sql { get; }
        public DateTime SavedAt { get; }
        public int RowCount { get; }
        public string SqlPreview { get; }
    }
}

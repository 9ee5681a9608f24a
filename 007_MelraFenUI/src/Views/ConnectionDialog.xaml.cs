/*
 * Connection dialog code-behind that fills the profile list from a profile repository and copies a
 * selected profile into the ConnectionViewModel held as DataContext. On Connect, the view model's
 * confirm command runs first; if it confirms, the entered values are saved as a profile when a
 * name is given, and the dialog closes with a true result. The password is kept in two controls, a
 * PasswordBox and a plain TextBox, and the show-password toggle copies it between them. A support
 * section at the bottom gets localized text, and Korean text is glued with word joiners so lines
 * only break at spaces. That section's width is rebalanced on each resize, and its links open
 * through the shell only for absolute http or https addresses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using MelraFen.Core.Models;
using MelraFen.UI.Helpers;
using MelraFen.UI.Themes;
using MelraFen.UI.ViewModels;
using Microsoft.Win32;

namespace MelraFen.UI.Views;

public partial class ConnectionDialog : Window
{
    /// <summary>줄바꿈 기회 없이 이어 붙이는 문자(Word Joiner, U+2060) —
    /// 이 문자 앞으로는 줄이 내려가지 않는다. 한글 어절이 화면 폭에 따라
    /// 쪼개지지 않도록, 문자 사이에 끼워 넣어 두 줄 길이가 고르게 유지되게 한다.</summary>
    private const char WordJoiner = '\u2060';

    /// <summary>
    /// Casts on every access: a DataContext of another type throws an invalid cast, and a null
    /// DataContext yields null.
    /// </summary>
    public ConnectionViewModel ViewModel => (ConnectionViewModel)DataContext;
    private readonly ConnectionProfileRepository _repo = new();

    public ConnectionDialog()
    {
        InitializeComponent();
        LoadProfiles();
        ApplySupportText();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
        => WindowHelper.FitToScreen(this);

    private void LoadProfiles()
    {
        // Clearing first keeps a reload, such as the one after a delete, from duplicating entries.
        ProfileList.Items.Clear();
        foreach (var p in _repo.Load())
            ProfileList.Items.Add(p);
        ProfileList.DisplayMemberPath = "Name";
    }

    private void ProfileList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ProfileList.SelectedItem is not ConnectionProfile p) return;
        ViewModel.Name = p.Name;
        // 저장 당시 공급자로 표출 항목을 맞추고, DB 종류도 채운다.
        ViewModel.EnsureVendorVisibleForSavedProfile(p.Provider);
        ViewModel.Provider     = p.Provider;
        ViewModel.Host         = p.Host;
        ViewModel.Port         = p.Port;
        ViewModel.ServiceName  = p.ServiceName;
        ViewModel.UserId       = p.UserId;
        ViewModel.Mode         = p.Mode;
        // Both password controls are filled so the profile's password appears in whichever one the
        // toggle currently shows.
        PwdBox.Password        = p.Password;
        PwdTextBox.Text        = p.Password;
        ViewModel.InputMethod  = p.InputMethod;
        ViewModel.TnsAdmin     = p.TnsAdmin ?? string.Empty;
        // Aliases are reloaded before TnsAlias is assigned below, and only when the alias input
        // method is active and a folder is set.
        if (ViewModel.IsTnsAlias && !string.IsNullOrWhiteSpace(ViewModel.TnsAdmin))
            ViewModel.LoadAliasesFromTnsAdmin();
        ViewModel.TnsAlias     = p.TnsAlias ?? string.Empty;
    }

    private void ProfileList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-click goes through the same path as the Connect button, using the profile the
        // selection handler has just loaded.
        if (ProfileList.SelectedItem is ConnectionProfile)
            Connect_Click(sender, e);
    }

    private void ShowPwdToggle_Checked(object sender, RoutedEventArgs e)
    {
        // Copies the hidden PasswordBox value into the text box before swapping visibility, so the
        // revealed text matches what was typed.
        PwdTextBox.Text        = PwdBox.Password;
        PwdBox.Visibility      = System.Windows.Visibility.Collapsed;
        PwdTextBox.Visibility  = System.Windows.Visibility.Visible;
        PwdTextBox.Focus();
    }

    private void ShowPwdToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        PwdBox.Password        = PwdTextBox.Text;
        PwdBox.Visibility      = System.Windows.Visibility.Visible;
        PwdTextBox.Visibility  = System.Windows.Visibility.Collapsed;
    }

    private void ReloadProfiles_Click(object sender, RoutedEventArgs e)
        => LoadProfiles();

    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileList.SelectedItem is not ConnectionProfile p) return;
        var confirm = MessageBox.Show(
            this,
            L.F("Conn_DeleteConfirm_Message", "'{0}' 연결을 삭제할까요?", p.Name),
            L.T("Conn_DeleteConfirm_Title", "삭제 확인"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;
        _repo.Delete(p.Id);
        LoadProfiles();
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        // The toggle decides which control holds the current password; the other can be stale if
        // it was edited after the last toggle.
        ViewModel.Password = ShowPwdToggle.IsChecked == true ? PwdTextBox.Text : PwdBox.Password;
        ViewModel.ConfirmCommand.Execute(null);

        // If the confirm command did not confirm, the dialog stays open and nothing is saved.
        if (!ViewModel.IsConfirmed) return;

        if (!string.IsNullOrWhiteSpace(ViewModel.Name))
        {
            // 입력 방식과 TNS 관련 값은 ViewModel.ToConnectionInfo() 가 만들도록 위임하고,
            // 프로필에는 원래 입력한 값을 그대로 저장한다.
            var info = ViewModel.ToConnectionInfo();
            // Names match case-insensitively, so saving "Prod" when "prod" exists reuses that
            // profile's Id instead of creating a new one.
            var existing = _repo.Load().FirstOrDefault(p =>
                string.Equals(p.Name, ViewModel.Name, StringComparison.OrdinalIgnoreCase));

            var profile = new ConnectionProfile
            {
                Id          = existing?.Id ?? Guid.NewGuid(),
                Name        = ViewModel.Name,
                Host        = info.Host,
                Port        = info.Port,
                ServiceName = info.ServiceName,
                UserId      = info.UserId,
                Password    = ViewModel.Password,
                Mode        = info.Mode,
                Provider    = info.Provider,
                InputMethod = info.InputMethod,
                TnsAlias    = info.TnsAlias,
                TnsAdmin    = info.TnsAdmin,
            };
            _repo.Upsert(profile);
        }

        // Setting DialogResult closes the modal dialog with success; an unnamed connection skips
        // saving but still returns true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void BrowseTnsAdmin_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = L.T("Conn_Tns_PickFolder", "tnsnames.ora 가 있는 폴더를 선택하세요"),
        };
        // The picker starts in the current TNS_ADMIN folder only if that folder exists; otherwise
        // it uses its own default.
        if (!string.IsNullOrWhiteSpace(ViewModel.TnsAdmin) && System.IO.Directory.Exists(ViewModel.TnsAdmin))
            dlg.InitialDirectory = ViewModel.TnsAdmin;
        if (dlg.ShowDialog(this) == true)
        {
            ViewModel.TnsAdmin = dlg.FolderName;
            ViewModel.LoadAliasesFromTnsAdmin();
        }
    }

    // ── 연결창 하단: 개발자 앱 알림 + QR ──────────────────

    /// <summary>안내 문구의 텍스트를 현재 언어에 맞춰 적용한다.
    /// 줄 나누기는 여기서 직접 하지 않고, 창이 실제로 그려진 폭을 보고
    /// 재계산하는 건 SizeChanged 에 맡긴다.</summary>
    private void ApplySupportText()
    {
        SupportIntroText.Text = KeepWordsWhole(L.T(
            "Conn_Support_Intro",
            "이 도구가 도움이 되셨다면, 개발자를 위해 아래 두 앱을 휴대폰에 설치하고 즐겨 주세요. 큰 힘이 됩니다."));
        SupportShareText.Text = KeepWordsWhole(L.T(
            "Conn_Support_Share",
            "앱이 만족스러우면 앱의 공유 기능으로 주위 분들께 전해 주시면 참으로 감사하겠습니다."));

        var storeLabel = L.T("Conn_Support_Store", "Google Play");
        StoreLabelLottoSudoku.Text = storeLabel;
        StoreLabelArtGrid.Text     = storeLabel;
    }

    /// <summary>창 크기가 바뀔 때마다 문단의 최대 폭을 조정해, 줄마다
    /// 단어를 끊지 않고 줄의 길이가 최대한 균형 있게 잡히도록 한다.</summary>
    private void SupportTextColumn_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        BalanceLines(SupportIntroText, e.NewSize.Width);
        BalanceLines(SupportShareText, e.NewSize.Width);
    }

    private static void BalanceLines(System.Windows.Controls.TextBlock block, double available)
    {
        // A width of 1 or less, as before layout, or empty text leaves MaxWidth unchanged.
        if (available <= 1 || string.IsNullOrEmpty(block.Text)) return;
        // MaxWidth is reset before measuring so DesiredSize reports the single-line width, not a
        // width capped by the previous pass.
        block.MaxWidth = double.PositiveInfinity;
        block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var full = block.DesiredSize.Width;
        if (full <= 0) return;
        // Text that fits on one line is simply capped at the column width.
        if (full <= available) { block.MaxWidth = available; return; }

        // 필요한 줄 수만큼 전체 폭을 나눠 줄마다 폭을 고르게 한다.
        var lines = (int)Math.Ceiling(full / available);
        // Example: full 900 and available 400 give 3 lines, and 900 / 3 × 1.08 = 324, below 400,
        // so lines wrap near 324. The 8% over an even split leaves room for words that cannot
        // break exactly at the split, and Min never exceeds the column.
        block.MaxWidth = Math.Min(available, full / lines * 1.08);
    }

    /// <summary>한국어일 때만, 공백이 아닌 문자 사이마다
    /// 줄바꿈 금지 문자(Word Joiner)를 끼워 넣어 어절이 쪼개지지 않도록 한다.
    /// 다른 언어는 그대로 둔다.</summary>
    private static string KeepWordsWhole(string text)
    {
        // Only the "ko" UI language gets joiners; other languages and empty text come back
        // unchanged.
        if (LocalizationManager.Current != "ko" || string.IsNullOrEmpty(text)) return text;

        // Capacity is doubled because at most one joiner follows each character.
        var sb = new StringBuilder(text.Length * 2);
        for (var i = 0; i < text.Length; i++)
        {
            sb.Append(text[i]);
            // 공백이 아닌 문자 + 공백이 아닌 문자 사이에만 끼운다.
            // 원래 공백은 그대로 두어 줄은 공백에서만 나뉜다.
            if (i + 1 < text.Length && !char.IsWhiteSpace(text[i]) && !char.IsWhiteSpace(text[i + 1]))
                sb.Append(WordJoiner);
        }
        return sb.ToString();
    }

    /// <summary>QR 버튼 클릭.</summary>
    private void SupportLink_Click(object sender, RoutedEventArgs e)
    {
        // QR buttons carry their URL in Tag; a missing or non-string Tag does nothing.
        if (sender is System.Windows.FrameworkElement { Tag: string url })
            OpenExternal(url);
    }

    /// <summary>스토어 하이퍼링크 클릭.</summary>
    private void SupportHyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // The URL goes through the same http/https check as the QR buttons, and the event is then
        // marked handled.
        OpenExternal(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    private void OpenExternal(string url)
    {
        // Rejects relative addresses and any scheme other than http or https, such as file: or
        // mailto:, before the address reaches the shell.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;

        // UseShellExecute lets the OS open the URL with its default handler, and any exception is
        // shown as a warning alert rather than leaving the click handler.
        try { Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }); }
        catch (Exception ex)
        {
            ErrorAlert.Show(this, "Conn_Support_OpenFail", "링크 열기", ex.Message,
                AlertSeverity.Warning, null, ex);
        }
    }
}

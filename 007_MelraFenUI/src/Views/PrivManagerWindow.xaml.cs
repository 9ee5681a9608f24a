/*
 * Lets a user inspect and change the role grants of a database user through IPrivManagerService.
 * The constructor starts filling the user and role combos without awaiting it. Choosing a user, or
 * finishing a grant or revoke, reruns Load_Click, which fills the role and object-privilege grids
 * for that user. Every service failure is caught and written to StatusText.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;
using MelraFen.UI.Themes;

namespace MelraFen.UI.Views
{
    public partial class PrivManagerWindow : Window
    {
        private readonly IPrivManagerService _svc;

        public PrivManagerWindow(IPrivManagerService svc)
        {
            InitializeComponent();
            _svc = svc;
            // This call is not awaited, so the window can appear before the combos are filled, and
            // any errors show up only in StatusText.
            InitAsync();
        }

        private async Task InitAsync()
        {
            try
            {
                // Roles are fetched only after users succeed, and neither combo is filled if
                // either call fails.
                var users = await _svc.GetAllUsersAsync();
                var roles = await _svc.GetAllRolesAsync();
                UserCombo.ItemsSource = users;
                RoleCombo.ItemsSource = roles;
            }
            catch (System.Exception ex)
            {
                StatusText.Text = "초기화 오류: " + ex.Message;
            }
        }

        private async void Load_Click(object sender, RoutedEventArgs e)
        {
            // The combo items are expected to be strings; an empty selection or another item type
            // returns silently.
            if (UserCombo.SelectedItem is not string user) return;
            StatusText.Text = "조회 중...";
            try
            {
                var roles = await _svc.GetUserRolesAsync(user);
                var objPrivs = await _svc.GetObjectPrivsAsync(user);
                // Both grids are replaced only after both calls succeed, so a failure keeps the
                // previous user's rows on screen.
                RoleGrid.ItemsSource = roles;
                ObjPrivGrid.ItemsSource = objPrivs;
                StatusText.Text = $"{user} — 롤 {roles.Count}개, 오브젝트 권한 {objPrivs.Count}개";
            }
            catch (System.Exception ex)
            {
                StatusText.Text = "오류: " + ex.Message;
            }
        }

        /// <summary>
        /// Choosing a user loads that user's grants at once by reusing the click handler.
        /// </summary>
        private void UserCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => Load_Click(this, new RoutedEventArgs());

        private async void Grant_Click(object sender, RoutedEventArgs e)
        {
            if (UserCombo.SelectedItem is not string user) return;
            if (RoleCombo.SelectedItem is not string role) return;
            // Any answer but Yes cancels before the service is called.
            if (MessageBox.Show(Themes.L.F("Win_PrivManager_GrantConfirm_Message", "{0}에게 {1} 롤을 부여하시겠습니까?", user, role),
                Themes.L.T("Win_PrivManager_GrantConfirm_Title", "롤 부여"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            try
            {
                await _svc.GrantRoleAsync(user, role);
                StatusText.Text = $"GRANT {role} TO {user} 완료";
                // The reload sets its own status, so this message is replaced by the role and
                // privilege counts once the lookup ends.
                Load_Click(this, new RoutedEventArgs());
            }
            catch (System.Exception ex) { StatusText.Text = "오류: " + ex.Message; }
        }

        private async void Revoke_Click(object sender, RoutedEventArgs e)
        {
            if (UserCombo.SelectedItem is not string user) return;
            // The role to revoke comes from the selected RoleGrid row, not from RoleCombo.
            if (RoleGrid.SelectedItem is not UserPrivInfo sel) return;
            if (MessageBox.Show(Themes.L.F("Win_PrivManager_RevokeConfirm_Message", "{0}에서 {1} 롤을 회수하시겠습니까?", user, sel.GrantedRole),
                Themes.L.T("Win_PrivManager_RevokeConfirm_Title", "롤 회수"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            try
            {
                await _svc.RevokeRoleAsync(user, sel.GrantedRole);
                StatusText.Text = $"REVOKE {sel.GrantedRole} FROM {user} 완료";
                Load_Click(this, new RoutedEventArgs());
            }
            catch (System.Exception ex) { StatusText.Text = "오류: " + ex.Message; }
        }
    }
}

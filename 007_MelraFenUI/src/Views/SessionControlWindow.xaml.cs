/*
 * Lists user sessions from ISessionControlService in a grid and lets the user kill the selected
 * sessions or turn tracing on and off for one of them. Sessions load as soon as the window is
 * constructed, and again on Refresh and after every kill. Each action identifies a session by the
 * Sid and Serial pair of the selected SessionDetail rows.
 */
using System.Linq;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views
{
    /// <summary>세션 관리 창. 세션 조회 후 Kill/Trace GUI.</summary>
    public partial class SessionControlWindow : Window
    {
        private readonly ISessionControlService _svc;

        /// <summary>
        /// Wraps the given session in a new SessionControlService and passes it to the other
        /// constructor.
        /// </summary>
        public SessionControlWindow(IOracleSession session)
            : this(new SessionControlService(session)) { }

        public SessionControlWindow(ISessionControlService svc)
        {
            InitializeComponent();
            _svc = svc;
            // This call is not awaited. The constructor returns while the query runs, and
            // LoadSessionsAsync reports its own failures in StatusText.
            LoadSessionsAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
            => await LoadSessionsAsync();

        /// <summary>
        /// Query errors are caught here and shown as text, so callers that await this method do not
        /// receive them.
        /// </summary>
        private async System.Threading.Tasks.Task LoadSessionsAsync()
        {
            StatusText.Text = "로딩 중...";
            try
            {
                var sessions = await _svc.GetUserSessionsAsync();
                SessionGrid.ItemsSource = sessions;
                StatusText.Text = $"{sessions.Count}개 세션";
            }
            catch (System.Exception ex) { StatusText.Text = $"조회 실패: {ex.Message}"; }
        }

        private void SessionGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => SelectionText.Text = SessionGrid.SelectedItems.Count > 0
                ? $"{SessionGrid.SelectedItems.Count}개 선택됨" : "";

        private async void Kill_Click(object sender, RoutedEventArgs e)
        {
            var selected = SessionGrid.SelectedItems.Cast<SessionDetail>().ToList();
            if (!selected.Any()) { StatusText.Text = "세션을 선택하세요."; return; }

            var result = MessageBox.Show(this,
                $"{selected.Count}개 세션을 Kill하시겠습니까?",
                "세션 Kill 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            int killed = 0;
            // Kills run one at a time, and only calls that return true are counted. For example,
            // with 3 sessions selected and one refused, the status reports 2.
            foreach (var s in selected)
                if (await _svc.KillSessionAsync(s.Sid, s.Serial)) killed++;

            StatusText.Text = $"{killed}개 세션 Kill 완료";
            // Reloads the list so the grid reflects the sessions after the kills.
            await LoadSessionsAsync();
        }

        private async void TraceOn_Click(object sender, RoutedEventArgs e)
        {
            // When several rows are selected, only the first item in SelectedItems is traced.
            // TraceOff_Click behaves the same way.
            var s = SessionGrid.SelectedItems.Cast<SessionDetail>().FirstOrDefault();
            if (s == null) { StatusText.Text = "세션을 선택하세요."; return; }
            await _svc.TraceOnAsync(s.Sid, s.Serial);
            StatusText.Text = $"SID {s.Sid} Trace ON";
        }

        private async void TraceOff_Click(object sender, RoutedEventArgs e)
        {
            var s = SessionGrid.SelectedItems.Cast<SessionDetail>().FirstOrDefault();
            if (s == null) { StatusText.Text = "세션을 선택하세요."; return; }
            await _svc.TraceOffAsync(s.Sid, s.Serial);
            StatusText.Text = $"SID {s.Sid} Trace OFF";
        }
    }
}

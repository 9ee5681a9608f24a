/*
 * Shows one status row per labeled Oracle session, loading snapshots when the window opens and
 * again on each Refresh click. Every load goes through RefreshAsync, which wraps each snapshot in
 * a SnapshotRow for the grid and reports either the refresh time or the error text in the status
 * line.
 */
using System.Windows;
using MelraFen.Core.Services;
using MelraFen.Core.Connection;

namespace MelraFen.UI.Views;

public partial class EnvRadarWindow : Window
{
    private readonly IEnvRadarService _svc;
    private readonly IReadOnlyList<(string label, IOracleSession session)> _envs;

    public EnvRadarWindow(IEnvRadarService svc, IReadOnlyList<(string label, IOracleSession session)> envs)
    {
        InitializeComponent();
        _svc  = svc;
        _envs = envs;
        // The task is discarded; RefreshAsync catches its own exceptions and shows them in
        // StatusText.
        _ = RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        StatusText.Text = "환경 조회 중...";
        try
        {
            var snaps = await _svc.GetAllSnapshotsAsync(_envs);
            SnapshotGrid.ItemsSource = snaps.Select(s => new SnapshotRow(s)).ToList();
            StatusText.Text = $"갱신 완료: {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private record SnapshotRow(EnvSnapshot S)
    {
        public string Label          => S.Label;
        public string IsConnectedText => S.IsConnected ? "✔" : "✘";
        public string OracleVersion  => S.OracleVersion;
        public int    ActiveSessions => S.ActiveSessions;
        public int    LockWaits      => S.LockWaits;
        /// <summary>
        /// A snapshot with 87.25 and DATA displays as "87.3% (DATA)".
        /// </summary>
        public string TsPct          => $"{S.MaxTablespacePct:F1}% ({S.MaxTablespaceName})";
        public DateTime SnapshotAt   => S.SnapshotAt;
    }
}

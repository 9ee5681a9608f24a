/*
 * A database monitoring dashboard that fills KPI figures, active sessions, tablespaces and top SQL
 * from a monitoring service. A refresh can come from the Refresh button or from a timer. The timer
 * period is read in seconds from the Tag of the selected combo item. Each refresh runs the four
 * loads concurrently and stamps the time only when all of them succeed. Closing the window stops
 * the timer.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;
using MelraFen.UI.Helpers;

namespace MelraFen.UI.Views;

public partial class DbHeartbeatWindow : Window
{
    private readonly IMonitoringService _monitor;
    private DispatcherTimer? _timer;

    /// <summary>
    /// Builds a MonitoringService over the session and hands it to the other constructor.
    /// </summary>
    public DbHeartbeatWindow(IOracleSession session)
        : this(new MonitoringService(session))
    { }

    public DbHeartbeatWindow(IMonitoringService monitor)
    {
        InitializeComponent();
        _monitor = monitor;
        // Makes the second combo entry the default interval.
        RefreshCombo.SelectedIndex = 1;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await RefreshAllAsync();

    private void RefreshInterval_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The old timer is stopped before a new one replaces it. A Tag that is missing, not a
        // number, or not above zero (for example "0") leaves polling off until the next change.
        _timer?.Stop();
        if (RefreshCombo.SelectedItem is ComboBoxItem item
            && int.TryParse(item.Tag?.ToString(), out int sec) && sec > 0)
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(sec) };
            // Ticks keep firing while a refresh is awaited, so a refresh slower than the interval
            // can overlap the next one.
            _timer.Tick += async (_, __) => await RefreshAllAsync();
            _timer.Start();
            // trigger immediate refresh
            _ = RefreshAllAsync();
        }
    }

    private async Task RefreshAllAsync()
    {
        StatusText.Text = "새로고침 중...";
        try
        {
            // If any load throws, awaiting WhenAll rethrows into the catch. The timestamp then
            // stays unchanged, while grids from loads that finished may already show new data.
            await Task.WhenAll(
                LoadKpisAsync(),
                LoadSessionsAsync(),
                LoadTablespacesAsync(),
                LoadTopSqlAsync());
            LastRefreshText.Text = $"최종 갱신: {DateTime.Now:HH:mm:ss}";
            StatusText.Text = "완료";
        }
        catch (Exception ex)
        {
            StatusText.Text = "오류: " + ex.Message;
        }
    }

    private async Task LoadKpisAsync()
    {
        var kpi = await _monitor.GetKpiSnapshotAsync();
        // UI updates go through the dispatcher, whatever thread the await resumes on.
        Dispatcher.Invoke(() =>
        {
            KpiActiveSessions.Text = kpi.ActiveSessions.ToString();
            KpiLocks.Text = kpi.LockWaits.ToString();
            // Lock waits above zero turn the figure red; otherwise it uses the theme's
            // ForegroundBrush resource.
            KpiLocks.Foreground = kpi.LockWaits > 0
                ? new SolidColorBrush(Color.FromRgb(0xE0, 0x55, 0x55))
                : (Brush)FindResource("ForegroundBrush");
            KpiTablespace.Text = $"{kpi.MaxTablespacePct:F0}%";
            KpiTablespaceSub.Text = kpi.MaxTablespaceName;
        });
    }

    private async Task LoadSessionsAsync()
    {
        var sessions = await _monitor.GetActiveSessionsAsync();
        Dispatcher.Invoke(() => SessionGrid.ItemsSource = sessions);
    }

    private async Task LoadTablespacesAsync()
    {
        var ts = await _monitor.GetTablespacesAsync();
        Dispatcher.Invoke(() => TsGrid.ItemsSource = ts);
    }

    private async Task LoadTopSqlAsync()
    {
        // Asks the service for the top 20 statements.
        var sql = await _monitor.GetTopSqlAsync(20);
        Dispatcher.Invoke(() => TopSqlGrid.ItemsSource = sql);
    }

    /// <summary>
    /// Stops polling so ticks do not keep querying after the window has closed.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
        => _timer?.Stop();
}

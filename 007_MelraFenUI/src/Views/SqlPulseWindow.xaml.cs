/*
 * Shows active SQL, plus the top 30 statements by CPU and by I/O, from the monitor service in
 * three grids. They refresh on open, on demand, on sort change, and every 3 seconds while
 * auto-refresh is checked.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class SqlPulseWindow : Window
{
    private readonly ISqlMonitorService _svc;
    private DispatcherTimer? _timer;

    public SqlPulseWindow(ISqlMonitorService svc)
    {
        InitializeComponent();
        _svc = svc;
        // The refresh is not awaited; RefreshAllAsync catches its own errors and reports them in
        // the status text.
        _ = RefreshAllAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAllAsync();

    private void AutoRefresh_Changed(object sender, RoutedEventArgs e)
    {
        // The earlier timer is stopped before a new one is made, so toggling never leaves two
        // timers ticking.
        _timer?.Stop();
        if (AutoRefresh.IsChecked == true)
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _timer.Tick += async (_, _) => await RefreshAllAsync();
            _timer.Start();
        }
    }

    private void SortCombo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => _ = RefreshAllAsync();

    private async Task RefreshAllAsync()
    {
        StatusText.Text = "갱신 중...";
        try
        {
            // The three queries run one after another, and the grids are filled only after all of
            // them succeed; a failure leaves every grid as it was.
            var active  = await _svc.GetActiveSqlAsync();
            var topCpu  = await _svc.GetTopSqlByCpuAsync(30);
            var topIo   = await _svc.GetTopSqlByIoAsync(30);
            ActiveGrid.ItemsSource  = active;
            TopCpuGrid.ItemsSource  = topCpu;
            TopIoGrid.ItemsSource   = topIo;
            LastRefreshText.Text    = DateTime.Now.ToString("HH:mm:ss");
            StatusText.Text         = $"활성 {active.Count}개 / Top CPU {topCpu.Count}개";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        => _timer?.Stop();
}

/*
 * Shows lock wait chains from the service in a grid. The grid is refreshed once on open, on each
 * button click, and every five seconds by a dispatcher timer while the auto-refresh box is
 * checked. Each refresh switches between a no-lock hint and a summary of the longest wait.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class LockChainWindow : Window
{
    private readonly ILockChainService _svc;
    private System.Windows.Threading.DispatcherTimer? _timer;

    public LockChainWindow(ILockChainService svc)
    {
        InitializeComponent();
        _svc = svc;
        _ = RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) =>
        await RefreshAsync();

    private void AutoRefresh_Changed(object sender, RoutedEventArgs e)
    {
        // Any earlier timer is stopped before a new one is created, so toggling the box never
        // leaves two timers ticking. Unchecking only stops it.
        _timer?.Stop();
        if (AutoRefresh.IsChecked == true)
        {
            _timer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromSeconds(5) };
            _timer.Tick += async (_, __) => await RefreshAsync();
            _timer.Start();
        }
    }

    private async Task RefreshAsync()
    {
        StatusText.Text = "조회 중...";
        try
        {
            var locks = await _svc.GetLockChainsAsync();
            LockGrid.ItemsSource = locks;

            bool any = locks.Any();
            NoLockHint.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
            LockSummary.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            if (any)
            {
                var maxWait = locks.Max(l => l.WaitSeconds);
                // When several entries share the longest wait, the stable sort reports the first
                // of them in service order.
                var worst = locks.OrderByDescending(l => l.WaitSeconds).First();
                LockSummary.Text = $"총 {locks.Count}개 락 대기 관계\n" +
                    $"최대 대기: {maxWait}초 (SID {worst.WaiterSid})";
            }
            StatusText.Text = any ? $"락 {locks.Count}건 감지" : "락 없음";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    /// <summary>
    /// Stopping the timer here keeps ticks from refreshing the grid after the window has closed.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    { _timer?.Stop(); }
}

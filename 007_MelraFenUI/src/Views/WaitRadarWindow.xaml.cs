/*
 * Shows Oracle wait categories from IWaitRadarService, refreshed by button or by an optional
 * timer. Selecting a category shows its top events in a second grid. One RefreshAsync serves both
 * the button and the timer. The timer is rebuilt on each interval change and stopped when the
 * window closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

/// <summary>WaitRadar — Oracle 대기 이벤트 히트맵 DLG (MODAL)</summary>
public partial class WaitRadarWindow : Window
{
    private readonly IWaitRadarService _svc;
    private readonly IOracleSession    _session;
    /// <summary>
    /// At most one timer exists, and it is null when auto-refresh is off.
    /// </summary>
    private DispatcherTimer?           _timer;

    public WaitRadarWindow(IWaitRadarService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// Errors are caught here and shown in the status line, so neither the button nor a timer tick
    /// sees an exception.
    /// </summary>
    private async Task RefreshAsync()
    {
        StatusText.Text = "조회 중...";
        try
        {
            var categories     = await _svc.GetWaitCategoriesAsync(_session);
            CategoryGrid.ItemsSource = categories;
            LastRefreshText.Text     = $"갱신: {DateTime.Now:HH:mm:ss}";
            StatusText.Text          = $"{categories.Count}개 카테고리";
        }
        catch (Exception ex)
        {
            StatusText.Text = "오류: " + ex.Message;
            if (ex.Message.Contains("ORA-"))
                StatusText.Text += "\n→ V$SYSTEM_EVENT 조회 권한 부족 — SELECT_CATALOG_ROLE 또는 SELECT ANY DICTIONARY 권한 필요";
        }
    }

    private void Category_Selected(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection leaves the event grid showing its last list.
        if (CategoryGrid.SelectedItem is WaitCategory cat)
            EventGrid.ItemsSource = cat.TopEvents;
    }

    private void AutoRefresh_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The old timer is stopped before a new one is made, so ticks never stack.
        _timer?.Stop();
        _timer = null;

        // Index 2 gives 10 seconds; index 0 or any unmapped index gives 0, which turns
        // auto-refresh off.
        int interval = AutoRefreshCombo.SelectedIndex switch { 1 => 5, 2 => 10, 3 => 30, _ => 0 };
        if (interval > 0)
        {
            _timer          = new DispatcherTimer { Interval = TimeSpan.FromSeconds(interval) };
            _timer.Tick    += async (_, _) => await RefreshAsync();
            _timer.Start();
        }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Stops further ticks so no refresh runs after the window closes.
        _timer?.Stop();
    }
}

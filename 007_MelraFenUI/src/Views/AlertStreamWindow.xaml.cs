/*
 * Window that streams alert log lines from an Oracle session into a bounded in-memory list and
 * shows them, optionally narrowed by a text filter. Start_Click consumes the service's async
 * stream until it ends, fails, or its token is cancelled by Stop or by closing the window. LogList
 * shows either the live collection or a filtered copy rebuilt on each new line and each filter
 * change. The window also shows the "alert-stream" tutorial and re-shows it when the shared
 * tutorial state changes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;
using MelraFen.UI.Themes;
using MelraFen.UI.Tutorial;
using MelraFen.UI.ViewModels;

namespace MelraFen.UI.Views;

public partial class AlertStreamWindow : Window
{
    private readonly IAlertStreamService _svc;
    private readonly IOracleSession      _session;
    private CancellationTokenSource?     _cts;

    /// <summary>
    /// Holds at most 2000 lines; once a new line pushes the count past that, the oldest is dropped.
    /// </summary>
    private readonly ObservableCollection<string> _allLines = [];
    private string _filter = "";

    public AlertStreamWindow(IAlertStreamService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
        LogList.ItemsSource = _allLines;
        Closed += (_, _) => _cts?.Cancel();
        // Unsubscribing on close stops the singleton tutorial state from keeping this closed
        // window alive and calling into it.
        Closed += (_, _) => TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
        Loaded += (_, _) =>
        {
            TutorialController.Instance.Show(this, "alert-stream");
            // Removing before adding keeps a single subscription even if Loaded fires more than
            // once.
            TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
            TutorialState.Instance.OnChanged += TutorialState_OnChanged;
        };
    }

    private void TutorialState_OnChanged(object? sender, EventArgs e) =>
        TutorialController.Instance.Show(this, "alert-stream");

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        _cts = new CancellationTokenSource();
        BtnStart.IsEnabled = false;
        BtnStop.IsEnabled  = true;
        StatusText.Text    = "스트림 시작...";
        // Set only on a non-cancellation error, so the finally block does not overwrite the error
        // text with the stopped message.
        var failed = false;

        try
        {
            await foreach (var line in _svc.StreamAsync(_session, _cts.Token))
            {
                // The stream may resume off the UI thread, so the collection and control updates
                // go through the dispatcher.
                Dispatcher.Invoke(() =>
                {
                    _allLines.Add(line);
                    if (_allLines.Count > 2000) _allLines.RemoveAt(0);
                    ApplyFilter();
                    LogScroller.ScrollToBottom();
                    StatusText.Text = $"{_allLines.Count}줄";
                });
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            failed = true;
            Dispatcher.Invoke(() => StatusText.Text = "오류: " + ex.Message);
        }
        finally
        {
            Dispatcher.Invoke(() =>
            {
                BtnStart.IsEnabled = true;
                BtnStop.IsEnabled  = false;
                if (!failed) StatusText.Text = "중지됨";
            });
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void Clear_Click(object sender, RoutedEventArgs e) => _allLines.Clear();

    private void Filter_Changed(object sender, TextChangedEventArgs e)
    {
        _filter = TxtFilter.Text.Trim();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // A filtered copy does not update by itself, which is why each new line calls this again;
        // for example, the filter "ora-" keeps a line containing "ORA-00600".
        if (string.IsNullOrEmpty(_filter))
            LogList.ItemsSource = _allLines;
        else
            LogList.ItemsSource = _allLines
                .Where(l => l.Contains(_filter, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }
}

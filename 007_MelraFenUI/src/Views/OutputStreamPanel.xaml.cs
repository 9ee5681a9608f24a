/*
 * Panel that enables output for a session and then polls it, appending each batch of lines to a
 * text box. Initialize must be called with a service and session first; until then Enable and
 * Disable return at once. Enable starts polling only after EnableAsync succeeds, while Disable
 * stops polling before calling DisableAsync. Shutdown stops polling for a host that is closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class OutputStreamPanel : UserControl
{
    private IOutputStreamService? _svc;
    private IOracleSession?       _session;

    public OutputStreamPanel()
    {
        InitializeComponent();
    }

    public void Initialize(IOutputStreamService svc, IOracleSession session)
    {
        _svc     = svc;
        _session = session;
    }

    private async void Enable_Click(object sender, RoutedEventArgs e)
    {
        if (_svc == null || _session == null) return;
        try
        {
            await _svc.EnableAsync(_session);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
            return;
        }
        // The callback goes through Dispatcher.Invoke because the text box may only be touched on
        // its UI thread.
        _svc.StartPolling(_session, lines =>
        {
            Dispatcher.Invoke(() =>
            {
                foreach (var line in lines)
                    OutputBox.AppendText(line + "\n");
                OutputBox.ScrollToEnd();
            });
        });
        // The buttons flip only when enabling succeeded; on failure the early return leaves Enable
        // clickable.
        BtnEnable.IsEnabled  = false;
        BtnDisable.IsEnabled = true;
    }

    private async void Disable_Click(object sender, RoutedEventArgs e)
    {
        if (_svc == null || _session == null) return;
        _svc.StopPolling();
        try
        {
            await _svc.DisableAsync(_session);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
        // The buttons flip back even if DisableAsync failed, since polling was already stopped
        // above.
        BtnEnable.IsEnabled  = true;
        BtnDisable.IsEnabled = false;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        OutputBox.Clear();
    }

    public void Shutdown() => _svc?.StopPolling();
}

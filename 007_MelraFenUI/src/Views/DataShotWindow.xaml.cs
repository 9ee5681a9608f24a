/*
 * Exports the results of a user-entered SQL query to a file through the export service. Browse
 * picks the file, and the format combo sets the save dialog filter. Export checks its inputs and
 * creates a cancellation source held in _cts. It then streams progress messages into the log and
 * status bar until the service finishes, is cancelled or fails. Cancel signals the current source,
 * and the finally block resets the controls and clears _cts for the next export.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;
using Microsoft.Win32;

namespace MelraFen.UI.Views;

public partial class DataShotWindow : Window
{
    private readonly IDataShotService _svc;
    private readonly IOracleSession _session;
    private System.Threading.CancellationTokenSource? _cts;

    public DataShotWindow(IDataShotService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc = svc;
        _session = session;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // Index 0 is CSV and 1 is SQL; any other index, including -1 with nothing selected, falls
        // to Excel.
        var filter = FormatCombo.SelectedIndex switch
        {
            0 => "CSV (*.csv)|*.csv",
            1 => "SQL 파일 (*.sql)|*.sql",
            _ => "Excel (*.xlsx)|*.xlsx"
        };
        var dlg = new SaveFileDialog
        {
            Filter = filter,
            FileName = $"export_{DateTime.Now:yyyyMMdd}"
        };
        if (dlg.ShowDialog() == true)
            FilePathBox.Text = dlg.FileName;
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(SqlBox.Text))
        { StatusText.Text = "SQL을 입력하세요."; return; }
        if (string.IsNullOrWhiteSpace(FilePathBox.Text))
        { StatusText.Text = "저장 경로를 선택하세요."; return; }

        // A new source per export; only one export runs at a time.
        if (_cts != null) return;
        _cts = new System.Threading.CancellationTokenSource();
        BtnCancel.IsEnabled = true;
        ExportProgress.IsIndeterminate = true;
        LogBox.Text = "";

        // The combo index is cast straight to the enum, so this relies on the combo items being in
        // the same order as ExportFormat.
        var format = (ExportFormat)FormatCombo.SelectedIndex;

        // Progress captures the UI context where it is created; Dispatcher.Invoke also keeps the
        // log and status updates on the UI thread.
        var progress = new System.Progress<(int rows, string msg)>(p =>
        {
            Dispatcher.Invoke(() =>
            {
                LogBox.AppendText(p.msg + "\n");
                StatusText.Text = p.msg;
            });
        });

        try
        {
            await _svc.ExportAsync(
                SqlBox.Text,
                format,
                FilePathBox.Text,
                _session,
                TableNameBox.Text.ToUpper(),
                progress,
                _cts.Token);
            LogBox.AppendText("익스포트 완료!\n");
            StatusText.Text = "저장 완료: " + FilePathBox.Text;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "취소됨";
        }
        catch (Exception ex)
        {
            LogBox.AppendText("오류: " + ex.Message + "\n");
            StatusText.Text = "실패";
        }
        finally
        {
            ExportProgress.IsIndeterminate = false;
            BtnCancel.IsEnabled = false;
            // Disposing and nulling lets the next Export start and makes Cancel do nothing until
            // then.
            _cts.Dispose();
            _cts = null;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
        => _cts?.Cancel();
}

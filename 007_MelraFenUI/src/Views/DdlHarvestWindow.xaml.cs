/*
 * Window that collects the checked Oracle object types, asks the harvest service to extract their
 * DDL over the session while reporting progress, and joins the result into one script in the text
 * box. The script can then be saved as a UTF-8 .sql file or copied to the clipboard. The harvest
 * button is disabled while a run is in flight and re-enabled in every outcome. The dictionary of
 * harvested DDL is replaced only when a run succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class DdlHarvestWindow : Window
{
    private readonly IDdlHarvestService _svc;
    private readonly IOracleSession _session;
    /// <summary>
    /// A new source is created for each harvest, and its token is passed to the service.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the last successful result; a failed or cancelled run leaves the previous dictionary
    /// in place.
    /// </summary>
    private Dictionary<string, string> _harvested = new();

    /// <summary>
    /// Falls back to a new DdlHarvestService when none is supplied.
    /// </summary>
    public DdlHarvestWindow(IOracleSession session)
        : this(session, new DdlHarvestService()) { }

    public DdlHarvestWindow(IOracleSession session, IDdlHarvestService svc)
    {
        InitializeComponent();
        _session = session;
        _svc = svc;
    }

    private async void Harvest_Click(object sender, RoutedEventArgs e)
    {
        // Types are added in checkbox order, so that order is what the service receives.
        var types = new List<string>();
        if (ChkTable.IsChecked == true) types.Add("TABLE");
        if (ChkView.IsChecked == true) types.Add("VIEW");
        if (ChkProcedure.IsChecked == true) types.Add("PROCEDURE");
        if (ChkFunction.IsChecked == true) types.Add("FUNCTION");
        if (ChkPackage.IsChecked == true) types.Add("PACKAGE");
        if (ChkTrigger.IsChecked == true) types.Add("TRIGGER");
        if (ChkSequence.IsChecked == true) types.Add("SEQUENCE");
        if (ChkIndex.IsChecked == true) types.Add("INDEX");

        if (!types.Any())
        {
            StatusText.Text = "오브젝트 타입을 하나 이상 선택하세요.";
            return;
        }

        BtnHarvest.IsEnabled = false;
        _cts = new CancellationTokenSource();
        // The Progress callback is posted to the context captured on the UI thread. For a report
        // of (3, 10, msg), the bar gets maximum 10 and value 3, and the text shows "3/10".
        var progress = new Progress<(int done, int total, string msg)>(p =>
        {
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Maximum = p.total;
                ProgressBar.Value = p.done;
                ProgressText.Text = $"{p.done}/{p.total}";
                StatusText.Text = p.msg;
            });
        });

        try
        {
            _harvested = await _svc.HarvestAsync(_session, types, progress, _cts.Token);
            // The script is built from the dictionary just stored, so the text box and the count
            // always describe the same run.
            var script = _svc.BuildCombinedScript(_harvested);
            DdlBox.Text = script;
            CountText.Text = $"{_harvested.Count}개 오브젝트 추출 완료";
            StatusText.Text = $"완료 — {_harvested.Count}개 DDL 추출";
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "취소됨";
        }
        catch (Exception ex)
        {
            StatusText.Text = "오류: " + ex.Message;
        }
        finally
        {
            // Runs after success, cancellation or error alike, so the button never stays disabled.
            BtnHarvest.IsEnabled = true;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // With an empty text box, no dialog is shown.
        if (string.IsNullOrEmpty(DdlBox.Text)) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "SQL 파일 (*.sql)|*.sql",
            FileName = $"ddl_harvest_{DateTime.Now:yyyyMMdd}.sql"
        };
        if (dlg.ShowDialog() == true)
        {
            try
            {
                // Only IO and access errors are caught and shown; any other exception from the
                // write propagates.
                System.IO.File.WriteAllText(dlg.FileName, DdlBox.Text, System.Text.Encoding.UTF8);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                StatusText.Text = "오류: " + ex.Message;
            }
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(DdlBox.Text))
            System.Windows.Clipboard.SetText(DdlBox.Text);
    }
}

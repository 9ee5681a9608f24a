/*
 * Shows the scheduler jobs returned by the service in a grid and runs, stops, enables, disables or
 * drops the selected job by name. Every action calls the service and then reloads the whole list.
 * LoadJobsAsync catches its own exceptions and writes them to the status text, which is what lets
 * the constructor start it without awaiting. Only run and drop ask for a Yes/No confirmation
 * first.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

public partial class JobCommanderWindow : Window
{
    private readonly ISchedulerService _svc;

    public JobCommanderWindow(ISchedulerService svc)
    {
        InitializeComponent();
        _svc = svc;
        _ = LoadJobsAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadJobsAsync();

    private async Task LoadJobsAsync()
    {
        StatusText.Text = "잡 목록 조회 중...";
        try
        {
            // If this fails, including when the DBA_SCHEDULER_JOBS privilege named in the error
            // text is missing, ItemsSource is not reassigned and the previous rows stay visible.
            var jobs = await _svc.GetJobsAsync();
            JobGrid.ItemsSource = jobs;
            StatusText.Text = $"{jobs.Count}개 스케줄러 잡";
        }
        catch (Exception ex) { StatusText.Text = "오류 (DBA_SCHEDULER_JOBS 권한 필요): " + ex.Message; }
    }

    /// <summary>
    /// Returns null when nothing is selected or the selected item is not a SchedulerJob. In that
    /// case every action handler returns without doing anything.
    /// </summary>
    private SchedulerJob? GetSelected() => JobGrid.SelectedItem as SchedulerJob;

    private void JobGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection leaves the previous status text unchanged.
        if (GetSelected() is { } j)
            StatusText.Text = $"선택: {j.JobName} [{j.Status}]";
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        var job = GetSelected(); if (job is null) return;
        if (MessageBox.Show(MelraFen.UI.Themes.L.F("Win_JobCommander_RunConfirm_Message", "'{0}'을 즉시 실행하시겠습니까?", job.JobName), MelraFen.UI.Themes.L.T("Common_Confirm", "확인"), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The reload that follows overwrites the request message with its own progress text and
        // job count.
        try { await _svc.RunJobAsync(job.JobName); StatusText.Text = "실행 요청: " + job.JobName; await LoadJobsAsync(); }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        var job = GetSelected(); if (job is null) return;
        try { await _svc.StopJobAsync(job.JobName); StatusText.Text = "중지: " + job.JobName; await LoadJobsAsync(); }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Enable_Click(object sender, RoutedEventArgs e)
    {
        var job = GetSelected(); if (job is null) return;
        // Enable and disable set no message of their own, so after the reload the status shows the
        // job count.
        try { await _svc.EnableJobAsync(job.JobName); await LoadJobsAsync(); }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Disable_Click(object sender, RoutedEventArgs e)
    {
        var job = GetSelected(); if (job is null) return;
        try { await _svc.DisableJobAsync(job.JobName); await LoadJobsAsync(); }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void Drop_Click(object sender, RoutedEventArgs e)
    {
        var job = GetSelected(); if (job is null) return;
        if (MessageBox.Show(MelraFen.UI.Themes.L.F("Win_JobCommander_DropConfirm_Message", "'{0}'을 영구 삭제하시겠습니까?", job.JobName), MelraFen.UI.Themes.L.T("Common_DeleteConfirmTitle", "삭제 확인"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try { await _svc.DropJobAsync(job.JobName); await LoadJobsAsync(); }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }
}

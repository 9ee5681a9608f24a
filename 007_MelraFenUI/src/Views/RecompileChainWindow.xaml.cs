/*
 * Lists INVALID database objects through IRecompileChainService and recompiles either the rows
 * picked in the grid or, for one named schema, all of them with a progress bar and a Cancel
 * button. The service and session arrive through the constructor, and every call passes that same
 * session. One CancellationTokenSource, _cts, is shared by the full run, the Cancel button and
 * window closing. Each new full run cancels and replaces the previous source. Schema text is
 * trimmed and upper-cased before any call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;

namespace MelraFen.UI.Views;

/// <summary>재컴파일 체인 — INVALID 오브젝트 조회 후 의존성 순서대로 재컴파일</summary>
public partial class RecompileChainWindow : Window
{
    private readonly IRecompileChainService _svc;
    private readonly IOracleSession _session;
    /// <summary>
    /// Null until the first recompile-all run, so every use is null-conditional; only
    /// RecompileAll_Click creates it, while Cancel_Click and Window_Closed only signal it.
    /// </summary>
    private CancellationTokenSource? _cts;

    public RecompileChainWindow(IRecompileChainService svc, IOracleSession session)
    {
        InitializeComponent();
        _svc     = svc;
        _session = session;
    }

    /// <summary>
    /// A blank schema lists INVALID objects of every schema the session can see.
    /// </summary>
    private async void Load_Click(object sender, RoutedEventArgs e)
    {
        // Upper-casing means a schema typed as scott is looked up as SCOTT.
        var owner = OwnerBox.Text.Trim().ToUpper();
        StatusText.Text = "조회 중...";
        // Cleared first so a failed or empty load does not leave the previous schema's rows on
        // screen.
        InvalidGrid.ItemsSource = null;
        try
        {
            var list = await _svc.GetInvalidObjectsAsync(
                string.IsNullOrEmpty(owner) ? null : owner, _session);
            InvalidGrid.ItemsSource = list;
            StatusText.Text = list.Count > 0
                ? $"INVALID 오브젝트 {list.Count}개"
                : "INVALID 오브젝트 없음";
        }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
    }

    private async void RecompileSelected_Click(object sender, RoutedEventArgs e)
    {
        // OfType keeps only InvalidObject rows, and ToList takes a copy of the selection before
        // the first await.
        var selected = InvalidGrid.SelectedItems.OfType<InvalidObject>().ToList();
        if (selected.Count == 0) { StatusText.Text = "재컴파일할 오브젝트를 선택하세요."; return; }

        StatusText.Text = "재컴파일 중...";
        var results = new List<RecompileResult>();
        try
        {
            // Objects go one at a time in selection order, each awaited before the next; this path
            // takes no cancellation token.
            foreach (var obj in selected)
                results.Add(await _svc.RecompileObjectAsync(obj.Owner, obj.Name, obj.ObjectType, _session));
            ResultGrid.ItemsSource = results;
            StatusText.Text = $"완료: {results.Count(r => r.Success)}개 성공 / {results.Count(r => !r.Success)}개 실패";
        }
        catch (Exception ex)
        {
            // If one object throws, the results gathered for the objects before it are still
            // shown.
            ResultGrid.ItemsSource = results;
            StatusText.Text = "오류: " + ex.Message;
        }
    }

    private async void RecompileAll_Click(object sender, RoutedEventArgs e)
    {
        var owner = OwnerBox.Text.Trim().ToUpper();
        // Unlike Load_Click, a full run needs an explicit schema; a blank box never means every
        // schema here.
        if (string.IsNullOrEmpty(owner)) { StatusText.Text = "스키마를 입력하세요."; return; }

        if (MessageBox.Show(this,
                $"{owner} 스키마의 INVALID 오브젝트를 모두 재컴파일하시겠습니까?",
                "재컴파일 확인", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Any earlier run is signalled to stop before its token source is disposed and replaced by
        // a fresh one for this run.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        // Disabling the button keeps a second full run from starting while this one awaits; Cancel
        // is live only for the run's duration.
        BtnRecompileAll.IsEnabled      = false;
        BtnCancel.IsEnabled            = true;
        RecompileProgress.Visibility   = Visibility.Visible;
        RecompileProgress.Value        = 0;
        ProgressLabel.Text             = string.Empty;
        ResultGrid.ItemsSource         = null;
        StatusText.Text                = "재컴파일 중...";

        try
        {
            // Progress<T> posts back to the UI thread, so the bar can be set directly.
            var progress = new Progress<(int current, int total, string name)>(p =>
            {
                // Maximum is set on every report because only the service knows the total count.
                RecompileProgress.Maximum = p.total;
                RecompileProgress.Value   = p.current;
                ProgressLabel.Text        = $"{p.current}/{p.total} {p.name}";
            });
            var results = await _svc.RecompileAllAsync(owner, _session, progress, _cts.Token);
            ResultGrid.ItemsSource = results;
            StatusText.Text = $"완료: {results.Count(r => r.Success)}개 성공 / {results.Count(r => !r.Success)}개 실패";
            // The list is reloaded so objects that are now VALID drop out of it.
            InvalidGrid.ItemsSource = await _svc.GetInvalidObjectsAsync(owner, _session);
        }
        catch (OperationCanceledException) { StatusText.Text = "재컴파일이 취소되었습니다."; }
        catch (Exception ex) { StatusText.Text = "오류: " + ex.Message; }
        finally
        {
            // Runs on success, cancellation and error alike, so the buttons and progress bar
            // always return to their idle state.
            BtnRecompileAll.IsEnabled    = true;
            BtnCancel.IsEnabled          = false;
            RecompileProgress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Only signals the token; the run ends once the service observes it and throws
    /// OperationCanceledException, which RecompileAll_Click reports.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void Window_Closed(object sender, EventArgs e)
    {
        // A run still going when the window closes stops between objects.
        _cts?.Cancel();
        _cts?.Dispose();
    }
}

/*
 * Runs the SQL tournament window by passing button actions to the view model and showing its
 * results. Run_Click awaits the tournament with a cancellable token, shows any exception the view
 * model captured, then switches to the results tab. A top-candidate change during a run only
 * records the candidate id. After the run, the flash is queued after layout and plays only if that
 * candidate is still first in the rank grid. The history and sample dialogs are built in code and
 * write the chosen SQL back into BeforeSql. Picking a sample also checks, once per window, that
 * the sample tables exist.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MelraFen.Core.Grid;
using MelraFen.Core.Tuning;
using MelraFen.UI.Helpers;
using MelraFen.UI.Services;
using MelraFen.UI.Themes;
using MelraFen.UI.ViewModels;
using Microsoft.Win32;

namespace MelraFen.UI.Views;

/// <summary>
/// SQL 토너먼트 전용 창 — 후보 순위 화면이에요.
/// 1위 후보가 바뀌면 순위 행을 플래시하고, SQL 히스토리·즐겨찾기·예제를 불러올 수 있어요.
/// </summary>
public partial class SqlTournamentWindow : Window
{
    private readonly SqlTournamentViewModel _vm;
    private readonly SqlHistoryService _historyService = new();
    /// <summary>
    /// Token source of the current run, replaced on each run; Cancel_Click signals it.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Set by Vm_TopCandidateChanged during a run and used once by Run_Click after the run returns,
    /// so the flash targets a grid that already holds the new results.
    /// </summary>
    private Guid? _pendingFlashCandidateId;
    /// <summary>
    /// Limits the sample-table probe and creation offer to one attempt per window.
    /// </summary>
    private bool _samplesTableProbeDone;

    public SqlTournamentWindow(SqlTournamentViewModel vm)
    {
        InitializeComponent();
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        DataContext = _vm;
        _vm.PropertyChanged += Vm_PropertyChanged;
        _vm.TopCandidateChanged += Vm_TopCandidateChanged;
        // Loads stored history before any run adds to it.
        _historyService.Load();
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // Only non-blank SQL is recorded, and it is recorded before the run, so a failed or
        // cancelled run still leaves a history entry.
        if (!string.IsNullOrWhiteSpace(_vm.BeforeSql))
        {
            _historyService.Add(_vm.BeforeSql);
        }

        // The previous source is cancelled and disposed first; the local cts keeps this run's
        // token even if a later click replaces _runCts.
        _runCts?.Cancel();
        _runCts?.Dispose();
        var cts = _runCts = new CancellationTokenSource();
        // Run stays disabled and Cancel enabled while the run is in progress; the finally block
        // restores both even if the await throws.
        BtnRun.IsEnabled = false;
        BtnCancel.IsEnabled = true;
        try
        {
            // Resuming on the UI thread is required because the lines below touch controls.
            await _vm.RunTournamentAsync(cts.Token).ConfigureAwait(true);

            // Errors captured by the view model are read here and cleared after display, so a
            // later run does not show them again.
            var ex = _vm.LastException;
            if (ex is not null)
            {
                ErrorAlert.Show(
                    this,
                    "Win_SqlTournament_MsgTitle",
                    "SQL 토너먼트",
                    ex.Message,
                    AlertSeverity.Error,
                    null,
                    ex);
                _vm.ClearLastException();
            }

            ResultTab.IsSelected = true;
            // Only the header's sort arrow is set; the items themselves are not re-sorted by this
            // line.
            ScoreColumn.SortDirection = ListSortDirection.Descending;
            // Focus is deferred to Input priority so the tab switch and new rows settle first; an
            // empty grid is left unfocused.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (_vm.RankedCandidates.Count > 0)
                {
                    RankGrid.Focus();
                }
            }));

            // The id is cleared so the flash plays once; Loaded priority runs after layout, when
            // row 0 can have a container.
            if (_pendingFlashCandidateId is { } flashId)
            {
                _pendingFlashCandidateId = null;
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => PlayTopCandidateFlash(flashId)));
            }
        }
        finally
        {
            BtnRun.IsEnabled = true;
            BtnCancel.IsEnabled = false;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Only signals the token; the buttons are reset by Run_Click's finally when the run
        // returns.
        _runCts?.Cancel();
    }

    private void RecentSql_Click(object sender, RoutedEventArgs e)
    {
        // Reloads from storage before showing; with no entries, a message appears instead of the
        // dialog.
        _historyService.Load();
        if (_historyService.Entries.Count == 0)
        {
            MessageBox.Show(this, L.T("Win_MainWindow_NoSqlHistory_Message", "SQL 히스토리가 없습니다."), L.T("Win_SqlHistory_Title", "SQL 히스토리"));
            return;
        }

        var win = new Window
        {
            Title = L.T("Win_SqlHistory_Title", "SQL 히스토리"),
            Width = 700,
            Height = 500,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (Brush)FindResource("BackgroundDark")
        };

        var listBox = new ListBox
        {
            ItemsSource = _historyService.Entries.Reverse().ToList(),
            Background = (Brush)FindResource("BackgroundMid"),
            Foreground = (Brush)FindResource("ForegroundBrush"),
            BorderThickness = new Thickness(0)
        };
        listBox.SetResourceReference(Control.FontFamilyProperty, "CodeFontFamily");
        listBox.SetResourceReference(Control.FontSizeProperty, "FsCode_M");

        var btnSend = new Button
        {
            Content = L.T("Win_SqlHistory_Send", "에디터로 전송"),
            Margin = new Thickness(8),
            Padding = new Thickness(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        btnSend.Click += (_, _) =>
        {
            // Without a selection the click does nothing and the dialog stays open.
            if (listBox.SelectedItem is string selected)
            {
                _vm.BeforeSql = selected;
                win.Close();
            }
        };

        var panel = new DockPanel();
        // The docked button is added before the list so the list, as the last child, fills the
        // remaining space.
        DockPanel.SetDock(btnSend, Dock.Bottom);
        panel.Children.Add(btnSend);
        panel.Children.Add(listBox);
        win.Content = panel;
        win.ShowDialog();
    }

    private void Favorites_Click(object sender, RoutedEventArgs e)
    {
        var win = new FavoritesWindow(_vm.BeforeSql) { Owner = this };
        // BeforeSql is replaced only when the dialog returns true with non-blank SQL.
        if (win.ShowDialog() == true && !string.IsNullOrWhiteSpace(win.LoadedSql))
        {
            _vm.BeforeSql = win.LoadedSql;
        }
    }

    private async void Samples_Click(object sender, RoutedEventArgs e)
    {
        // Each example is wrapped so the list shows its localized name and description through
        // DisplayText.
        var items = _vm.SampleExamples.Select(ex => new SampleListItem(ex)).ToList();
        var win = new Window
        {
            Title = L.T("Win_SqlTournamentSamples_Title", "SQL 예제"),
            Width = 760,
            Height = 520,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (Brush)FindResource("BackgroundDark")
        };

        var listBox = new ListBox
        {
            ItemsSource = items,
            DisplayMemberPath = nameof(SampleListItem.DisplayText),
            Background = (Brush)FindResource("BackgroundMid"),
            Foreground = (Brush)FindResource("ForegroundBrush"),
            BorderThickness = new Thickness(0)
        };
        if (items.Count > 0)
        {
            // Preselecting the first sample lets Load work without clicking an item first.
            listBox.SelectedIndex = 0;
        }

        var btnLoad = new Button
        {
            Content = L.T("Win_SqlTournamentSamples_Load", "불러오기"),
            Margin = new Thickness(8),
            Padding = new Thickness(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Set only by Load or by a double-click on a selected item; closing the dialog any other
        // way leaves it null, and nothing is loaded.
        SqlTournamentSampleExample? picked = null;
        btnLoad.Click += (_, _) =>
        {
            if (listBox.SelectedItem is SampleListItem item)
            {
                picked = item.Example;
                win.Close();
            }
        };
        listBox.MouseDoubleClick += (_, _) =>
        {
            if (listBox.SelectedItem is SampleListItem item)
            {
                picked = item.Example;
                win.Close();
            }
        };

        var panel = new DockPanel();
        DockPanel.SetDock(btnLoad, Dock.Bottom);
        panel.Children.Add(btnLoad);
        panel.Children.Add(listBox);
        win.Content = panel;
        win.ShowDialog();

        if (picked is null)
        {
            return;
        }

        _vm.BeforeSql = picked.Sql;
        // The table check runs after the SQL is already in the editor, so declining creation still
        // keeps the loaded sample.
        await EnsureSampleTablesAsync().ConfigureAwait(true);
    }

    private async Task EnsureSampleTablesAsync()
    {
        if (_samplesTableProbeDone)
        {
            return;
        }

        // The flag is set before the probe, so a declined prompt or a failed probe or creation is
        // not retried in this window.
        _samplesTableProbeDone = true;
        try
        {
            // CancellationToken.None means the Cancel button does not stop the probe or the table
            // creation.
            if (await _vm.ProbeSampleTablesExistAsync(CancellationToken.None).ConfigureAwait(true))
            {
                return;
            }

            // The user is asked only when the probe reports that the tables are missing; any
            // answer other than Yes leaves them uncreated.
            var ask = MessageBox.Show(
                this,
                L.T(
                    "Msg_SqlTournamentSamples_ConfirmCreateBody",
                    "예제를 실행하려면 참조 표(ot_orders/ot_bad_cust)가 필요해요. 지금 만들까요? (표본 데이터, 수 초~수십 초 걸릴 수 있어요)"),
                L.T("Msg_SqlTournamentSamples_ConfirmCreateTitle", "SQL 토너먼트 — 예제 데이터"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (ask != MessageBoxResult.Yes)
            {
                return;
            }

            await _vm.CreateSampleTablesAsync(CancellationToken.None).ConfigureAwait(true);
            MessageBox.Show(
                this,
                L.T("Status_SqlTournamentSamples_Created", "예제용 참조 표를 만들었어요."),
                L.T("Win_SqlTournament_MsgTitle", "SQL 토너먼트"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Probe or creation errors are shown here rather than escaping into the async void
            // Samples_Click.
            ErrorAlert.Show(
                this,
                "Win_SqlTournament_MsgTitle",
                "SQL 토너먼트",
                ex.Message,
                AlertSeverity.Error,
                null,
                ex);
        }
    }

    private void GenerateCandidates_Click(object sender, RoutedEventArgs e)
    {
        _vm.GenerateCandidates();
    }

    private void AddCandidate_Click(object sender, RoutedEventArgs e) => _vm.AddManualCandidate();

    private void RemoveCandidate_Click(object sender, RoutedEventArgs e)
    {
        // The card's candidate comes from the button's DataContext; any other sender is ignored.
        if (sender is FrameworkElement el && el.DataContext is CandidateCardViewModel vm)
        {
            _vm.RemoveCandidate(vm);
        }
    }

    private void PromoteToBaseline_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el && el.DataContext is TournamentCandidateRowViewModel row)
        {
            // Copies the ranked row's candidate SQL into BeforeSql, making it the baseline for the
            // next run.
            _vm.BeforeSql = row.Entry.Candidate.Sql;
        }
    }

    private void CopyReport_Click(object sender, RoutedEventArgs e)
    {
        // A null or empty report is silently skipped.
        if (string.IsNullOrEmpty(_vm.ReportText))
        {
            return;
        }

        try
        {
            // Clipboard access can throw if another process holds the clipboard; the error becomes
            // a warning instead of a crash.
            Clipboard.SetText(_vm.ReportText);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L.F("Msg_SqlTournament_ClipboardCopyError", "클립보드에 복사하지 못했어요: {0}", ex.Message), L.T("Win_SqlTournament_MsgTitle", "SQL 토너먼트"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        // Export needs a finished run; without LastResult the user is asked to run first.
        if (_vm.LastResult is null)
        {
            MessageBox.Show(this, L.T("Msg_SqlTournament_RunFirst", "먼저 토너먼트를 실행하세요."), L.T("Win_SqlTournament_MsgTitle", "SQL 토너먼트"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var save = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "sql_tournament_rounds.csv" };
        if (save.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            DataTable table = BuildRoundsTable(_vm.LastResult);
            // Written as comma-separated text in UTF-8 with a byte order mark, replacing any
            // existing file; any write error becomes a warning.
            File.WriteAllText(save.FileName, DelimitedTextBuilder.Build(table, ',', true), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, L.F("Msg_SqlTournament_CsvExportError", "CSV로 내보내지 못했어요: {0}", ex.Message), L.T("Win_SqlTournament_MsgTitle", "SQL 토너먼트"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Vm_TopCandidateChanged(object? sender, TournamentCandidateRowViewModel e)
    {
        _pendingFlashCandidateId = e.CandidateId;
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only ProgressDone changes move the progress bar; all other properties are ignored here.
        if (e.PropertyName != nameof(SqlTournamentViewModel.ProgressDone))
        {
            return;
        }

        // With two or fewer steps the bar jumps straight to the value; passing null to
        // BeginAnimation removes any running animation, which would otherwise keep overriding
        // Value.
        if (_vm.ProgressTotal <= 2)
        {
            RunProgress.BeginAnimation(RangeBase.ValueProperty, null);
            RunProgress.Value = _vm.ProgressDone;
            return;
        }

        // Otherwise each step glides over 150 ms with ease-out; an animation with only a target
        // starts from the current animated value and replaces the one already running.
        var anim = new DoubleAnimation(_vm.ProgressDone, TimeSpan.FromMilliseconds(150))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        RunProgress.BeginAnimation(RangeBase.ValueProperty, anim);
    }

    private void PlayTopCandidateFlash(Guid candidateId)
    {
        // Forces layout so the grid's items and row containers reflect the latest results before
        // they are inspected.
        RankGrid.UpdateLayout();
        if (RankGrid.Items.Count == 0)
        {
            return;
        }

        // Skips the flash if the first item is no longer the candidate that triggered it, for
        // example after the user re-sorted the grid.
        if (RankGrid.Items[0] is not TournamentCandidateRowViewModel top || top.CandidateId != candidateId)
        {
            return;
        }

        // No flash when row 0 has no generated container.
        if (RankGrid.ItemContainerGenerator.ContainerFromIndex(0) is not DataGridRow row)
        {
            return;
        }

        // The overlay is a named element inside the row's visual tree, so it is found by walking
        // that tree.
        if (FindDescendantByName(row, "RankFlashOverlay") is not FrameworkElement overlay)
        {
            return;
        }

        // A missing TopCandidateFlash resource skips the flash silently; the storyboard is started
        // against the overlay.
        if (TryFindResource("TopCandidateFlash") is Storyboard sb)
        {
            sb.Begin(overlay);
        }
    }

    private static DependencyObject? FindDescendantByName(DependencyObject root, string name)
    {
        // Depth-first search: each child is tested before its own subtree, the first match in
        // child order wins, and null means no match anywhere below root.
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe && fe.Name == name)
            {
                return fe;
            }

            var found = FindDescendantByName(child, name);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    private sealed class SampleListItem
    {
        public SampleListItem(SqlTournamentSampleExample example)
        {
            Example = example;
            // Text is localized once, at construction; name "A" and description "B" display as "A
            // — B".
            string name = L.T(example.NameKey, example.NameFallback);
            string desc = L.T(example.DescKey, example.DescFallback);
            DisplayText = $"{name} — {desc}";
        }

        public SqlTournamentSampleExample Example { get; }

        public string DisplayText { get; }
    }

    private static DataTable BuildRoundsTable(SqlTournamentResult result)
    {
        var dt = new DataTable();
        // Headers are localized, so the CSV header row follows the current language.
        dt.Columns.Add(L.T("Win_SqlTournament_Col_Round", "라운드"));
        dt.Columns.Add(L.T("Win_SqlTournament_Col_BeforeMs", "기준(Before) ms"));
        dt.Columns.Add(L.T("Win_SqlTournament_Col_AfterMs", "대안(After) ms"));

        string timedOutLabel = L.T("Status_SqlTournament_TimedOut", "시간초과");
        // Rows run to the longer round list, and the shorter side leaves blank cells; for example,
        // 3 baseline and 2 candidate rounds give rows 1–3, with row 3's After cell empty.
        int max = Math.Max(result.BaselineRounds.Count, result.CandidateRounds.Count);
        for (int i = 0; i < max; i++)
        {
            TournamentRoundMeasurement? b = i < result.BaselineRounds.Count ? result.BaselineRounds[i] : null;
            TournamentRoundMeasurement? c = i < result.CandidateRounds.Count ? result.CandidateRounds[i] : null;
            // Round numbers start at 1; a timed-out round shows the localized timeout label
            // instead of a time, and times use invariant culture.
            dt.Rows.Add(
                (i + 1).ToString(CultureInfo.InvariantCulture),
                b is null ? string.Empty : (b.TimedOut ? timedOutLabel : b.ElapsedMs.ToString(CultureInfo.InvariantCulture)),
                c is null ? string.Empty : (c.TimedOut ? timedOutLabel : c.ElapsedMs.ToString(CultureInfo.InvariantCulture)));
        }

        return dt;
    }
}

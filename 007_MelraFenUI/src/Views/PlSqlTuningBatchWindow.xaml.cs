/*
 * Shows the progress and results of a batch tuning analysis, driven by a caller in three steps:
 * Begin with the target count, AddRow once per finished object, then Finish. _rows is bound to the
 * grid once and afterwards only cleared and refilled, so the binding stays valid across runs. The
 * Stop button only sets IsStopRequested, and ending the work is left to whoever reads it.
 * Double-clicking a result row raises OpenDetailRequested with that row's Target.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelraFen.UI.Controllers;

namespace MelraFen.UI.Views
{
    /// <summary>
    /// SQL 튜닝 일괄 분석 결과 창.
    /// 진행률·결과 그리드·행 더블클릭으로 튜닝 창을 여는 콜백을 제공한다.
    /// </summary>
    public partial class PlSqlTuningBatchWindow : Window
    {
        private readonly System.Collections.ObjectModel.ObservableCollection<PlSqlTuningBatchRow> _rows
            = new System.Collections.ObjectModel.ObservableCollection<PlSqlTuningBatchRow>();
        /// <summary>
        /// _total holds the count from Begin and is never below zero; _done counts AddRow calls
        /// since the last Begin.
        /// </summary>
        private int _total;
        private int _done;

        /// <summary>사용자가 중지를 눌렀는지.</summary>
        public bool IsStopRequested { get; private set; }

        /// <summary>결과 행 더블클릭 시 해당 객체의 튜닝 창을 연다.</summary>
        public event Action<PlSqlTuningTarget>? OpenDetailRequested;

        public PlSqlTuningBatchWindow()
        {
            InitializeComponent();
            ResultGrid.ItemsSource = _rows;
        }

        /// <summary>대상 수를 확정하고 UI 를 초기화한다.</summary>
        public void Begin(int total)
        {
            _total = Math.Max(0, total);
            _done = 0;
            _rows.Clear();
            IsStopRequested = false;
            // A zero-target batch still gets a range of 1, so the bar stays empty while the text
            // shows 0/0.
            Progress.Maximum = Math.Max(1, _total);
            Progress.Value = 0;
            ProgressText.Text = Themes.L.F("Tuning_Batch_Progress", "분석 중 {0}/{1}", 0, _total);
            SummaryText.Text = string.Empty;
            BtnStop.IsEnabled = true;
        }

        /// <summary>객체 하나의 분석이 끝날 때마다 호출 — 진행률·결과 행 갱신.</summary>
        public void AddRow(PlSqlTuningBatchRow row)
        {
            _rows.Add(row);
            _done++;
            // If more rows arrive than were announced, the bar stops at full while the text keeps
            // counting, e.g. 5/4.
            Progress.Value = Math.Min(_done, Progress.Maximum);
            ProgressText.Text = Themes.L.F("Tuning_Batch_Progress", "분석 중 {0}/{1}", _done, _total);
        }

        /// <summary>전부(또는 중지까지) 끝났을 때 호출 — 추천많음 순 정렬 + 합계 표시.</summary>
        public void Finish()
        {
            BtnStop.IsEnabled = false;
            // Example: rows (High 2, Total 3, "b") and (High 2, Total 5, "a") put "a" first, and
            // rows with equal counts fall back to a case-insensitive name order.
            var sorted = _rows.OrderByDescending(r => r.High).ThenByDescending(r => r.Total)
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // Refilling the same collection keeps the grid's ItemsSource binding, because the grid
            // is never given a new list.
            _rows.Clear();
            foreach (var r in sorted) _rows.Add(r);

            int analyzed = sorted.Count(r => r.Analyzed);
            int unreadable = sorted.Count(r => r.Unreadable);
            int unsupported = sorted.Count(r => r.Unsupported);
            // Recommendations from rows that were not analyzed are left out of this total.
            int recTotal = sorted.Where(r => r.Analyzed).Sum(r => r.Total);
            SummaryText.Text = Themes.L.F("Tuning_Batch_Summary",
                "{0}개 중 {1}개 분석 · {2}개 못 읽음 · {3}개 미지원 · 추천 합계 {4}건",
                _total, analyzed, unreadable, unsupported, recTotal);
            if (IsStopRequested)
                SummaryText.Text += "  " + Themes.L.T("Tuning_Batch_Stopped", "(중지했습니다 — 여기까지의 결과는 남아 있습니다)");
            ProgressText.Text = Themes.L.F("Tuning_Batch_Progress", "분석 중 {0}/{1}", _done, _total);
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            IsStopRequested = true;
            BtnStop.IsEnabled = false;
        }

        private void ResultGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ResultGrid.SelectedItem is PlSqlTuningBatchRow row)
                OpenDetailRequested?.Invoke(row.Target);
        }
    }
}

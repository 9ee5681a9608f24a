/*
 * Builds INSERT statements for test data from an owner, a root table and a row count through
 * ISmartSeedService. It lists the statements and can run them on the open Oracle session or copy
 * them to the clipboard. Generate_Click fills _generatedSqls, and ExecuteAll_Click and
 * CopyAll_Click both read that field, so nothing runs or copies until generation has succeeded.
 * Execution runs the statements one at a time in list order and counts successes and failures
 * instead of stopping at the first error.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelraFen.Core.Connection;
using MelraFen.Core.Services;
using MelraFen.UI.Tutorial;

namespace MelraFen.UI.Views
{
    /// <summary>SmartSeed GUI 창 — 표적 Oracle에 테스트 데이터 생성</summary>
    public partial class SmartSeedWindow : Window
    {
        private readonly ISmartSeedService _svc;
        private readonly IOracleSession    _session;
        /// <summary>
        /// Token source for the current execution run. Starting a new run cancels and replaces it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _execCts;
        /// <summary>
        /// Starts empty rather than null so the Any() guards work before anything has been
        /// generated.
        /// </summary>
        private IReadOnlyList<string> _generatedSqls = System.Array.Empty<string>();

        public SmartSeedWindow(ISmartSeedService svc, IOracleSession session)
        {
            InitializeComponent();
            _svc     = svc;
            _session = session;
            Loaded += (_, _) =>
            {
                TutorialController.Instance.Show(this, "smart-seed");
                TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
                TutorialState.Instance.OnChanged += TutorialState_OnChanged;
            };
            // Unsubscribes on close so the shared tutorial state stops calling into this closed
            // window.
            Closed += (_, _) => TutorialState.Instance.OnChanged -= TutorialState_OnChanged;
        }

        private void TutorialState_OnChanged(object? sender, System.EventArgs e) =>
            TutorialController.Instance.Show(this, "smart-seed");

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            var owner = TxtOwner.Text.Trim();
            var table = TxtRootTable.Text.Trim();
            if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(table))
            { StatusText.Text = "소유자와 테이블명을 입력하세요."; return; }

            // The row count is parsed without trimming. A blank, non-numeric or below-1 value is
            // rejected, so "0" stops here.
            if (!int.TryParse(TxtRowCount.Text, out int rowCount) || rowCount < 1)
            { StatusText.Text = "유효한 행 수를 입력하세요 (1~1000)."; return; }

            try
            {
                StatusText.Text = "SQL 생성 중...";
                var config = new SeedConfig(owner, table, rowCount, 0.1);
                var result = await _svc.GenerateSeedSqlAsync(config, _session);

                // The list is replaced only when generation succeeds, so after an error the
                // earlier statements can still be executed or copied.
                _generatedSqls = result.SqlStatements;
                SqlList.ItemsSource = _generatedSqls;
                StatusText.Text = $"{_generatedSqls.Count}개 INSERT 생성 완료";
                // Only the number of warnings is added to the status; the warning text itself is
                // not shown.
                if (result.Warnings.Count > 0)
                    StatusText.Text += $" (경고 {result.Warnings.Count}건)";
            }
            catch (System.Exception ex) { StatusText.Text = $"오류: {ex.Message}"; }
        }

        private async void ExecuteAll_Click(object sender, RoutedEventArgs e)
        {
            if (!_generatedSqls.Any()) { StatusText.Text = "먼저 SQL을 생성하세요."; return; }

            var result = MessageBox.Show(this,
                $"{_generatedSqls.Count}개 INSERT를 실행할까요?",
                "확인", MessageBoxButton.YesNo);
            if (result != MessageBoxResult.Yes) return;

            _execCts?.Cancel();
            _execCts?.Dispose();
            _execCts = new System.Threading.CancellationTokenSource();
            var ct = _execCts.Token;

            // ok plus fail always equals the number of statements attempted so far, and the
            // progress text relies on this.
            int ok = 0, fail = 0;
            try
            {
                foreach (var sql in _generatedSqls)
                {
                    // Checked before each statement, so a cancellation stops the run between
                    // statements.
                    ct.ThrowIfCancellationRequested();
                    // Cancellation is rethrown past the per-statement catch so the outer handler
                    // ends the whole run. Any other exception counts as one failure, as does an
                    // unsuccessful result, and the loop continues.
                    try
                    {
                        var r = await _session.ExecuteAsync(sql, ct);
                        if (r.IsSuccess) ok++;
                        else fail++;
                    }
                    catch (System.OperationCanceledException) { throw; }
                    catch { fail++; }

                    StatusText.Text = $"실행 중... {ok + fail}/{_generatedSqls.Count}";
                }
                StatusText.Text = $"완료: {ok}개 성공 / {fail}개 실패";
            }
            catch (System.OperationCanceledException)
            {
                StatusText.Text = "실행이 취소되었습니다.";
            }
            catch (System.Exception ex) { StatusText.Text = $"실행 오류: {ex.Message}"; }
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            if (!_generatedSqls.Any()) return;
            // Joins the statements with a bare line feed, one statement per line.
            Clipboard.SetText(string.Join("\n", _generatedSqls));
            StatusText.Text = "클립보드에 복사됨";
        }
    }
}
